/*
 * Declares the worksheet members used here: naming and activating a sheet, and reaching its cells,
 * rows and columns as Range objects.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("000208D8-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _Worksheet {
		/// <summary>
		/// The Excel application that owns this sheet, reached without holding a separate
		/// reference.
		/// </summary>
		[DispId(148)]
		Application Application { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(148)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(304)]
		[LCIDConversion(0)]
		void Activate();

		[DispId(110)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(110)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(110)] [param: In]
			[param: MarshalAs(UnmanagedType.BStr)] set; }

		/// <summary>
		/// Covers every cell of the sheet; indexing it as Cells[row, column] with 1-based numbers
		/// reaches a single cell.
		/// </summary>
		[DispId(238)]
		Range Cells { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(238)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		[DispId(241)]
		Range Columns { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(241)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		/// <summary>
		/// Rows and Columns each return a Range over whole rows or columns, so formatting such as
		/// AutoFit applies to all of them at once.
		/// </summary>
		[DispId(258)]
		Range Rows { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(258)] [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
