// Stands in for the part of the Excel interop assembly (Microsoft.Office.Interop.Excel, not served
// here) that 009's export (ImportExportHelper) uses and the embedded types beside it lack:
// Application and Workbook, declared as those are; on Windows they reach Excel through COM.
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("000208D5-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _Application {
		[DispId(759)]
		Window ActiveWindow { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(759)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[DispId(572)]
		Workbooks Workbooks { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(572)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[DispId(558)]
		bool Visible { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(558)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(558)] set; }
	}

	[Guid("000208D5-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[CoClass(typeof(ApplicationClass))]
	public interface Application : _Application {
	}

	[Guid("00024500-0000-0000-C000-000000000046")]
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	public class ApplicationClass {
	}

	[Guid("000208DA-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	public interface Workbook : _Workbook {
	}
}
