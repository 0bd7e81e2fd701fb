/*
 * Declares Excel's workbook collection and workbook interfaces as used here, plus two Excel
 * enumerations. Workbooks creates or opens a workbook, and _Workbook then gives its sheets and
 * handles activation, saving and closing. Each call goes through IDispatch by DispId. Each
 * LCIDConversion value marks where the runtime inserts the locale ID among the arguments.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("000208DB-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Workbooks : IEnumerable {
		/// <summary>
		/// Creates a workbook, from Template if one is given; LCIDConversion(1) appends the locale
		/// ID after that single argument.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(181)]
		[LCIDConversion(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Workbook Add([In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Template);

		/// <summary>
		/// Closes the open workbooks; the locale ID is its only argument.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(277)]
		[LCIDConversion(0)]
		void Close();

		[IndexerName("_Default")]
		[DispId(0)]
		Workbook this[[In] [MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		/// <summary>
		/// Only Filename is required, and it is passed as a BSTR. The fourteen optional VARIANTs
		/// follow Excel's order, and the locale ID is appended after all fifteen parameters.
		/// </summary>
		[LCIDConversion(15)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1923)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Workbook Open([In] [MarshalAs(UnmanagedType.BStr)] string Filename, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object UpdateLinks, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object ReadOnly, [In]
			[MarshalAs(UnmanagedType.Struct)] [Optional]    object Format, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Password, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object WriteResPassword, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]    object
			IgnoreReadOnlyRecommended, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Origin, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Delimiter, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]   object Editable, [In]
			[MarshalAs(UnmanagedType.Struct)] [Optional]    object Notify, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Converter, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object AddToMru, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]  object
			Local, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]    object CorruptLoad);
	}

	/// <summary>
	/// Matched to Excel's own enumeration by type library GUID and full name, so these values must
	/// stay equal to Excel's.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSaveAsAccessMode")]
	[CompilerGenerated]
	public enum XlSaveAsAccessMode {
		xlExclusive = 3,
		xlNoChange = 1,
		xlShared = 2
	}

	/// <summary>
	/// Sheet kinds as Excel numbers them; one of these is passed as the Type argument of
	/// Sheets.Add, for example xlWorksheet (-4167) for an ordinary sheet.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSheetType")]
	[CompilerGenerated]
	public enum XlSheetType {
		xlChart = -4109,
		xlDialogSheet = -4116,
		xlExcel4IntlMacroSheet = 4,
		xlExcel4MacroSheet = 3,
		xlWorksheet = -4167
	}

	[Guid("000208DA-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _Workbook {
		[LCIDConversion(0)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(304)]
		void Activate();

		/// <summary>
		/// Returns the active sheet as an untyped IDispatch object, which must be cast to
		/// _Worksheet before its members can be used.
		/// </summary>
		[DispId(307)]
		object ActiveSheet { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(307)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }

		/// <summary>
		/// All three arguments are optional; the locale ID follows them at index 3.
		/// </summary>
		[LCIDConversion(3)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(277)]
		void Close([In] [MarshalAs(UnmanagedType.Struct)] [Optional] object SaveChanges, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Filename, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object RouteWorkbook);

		[DispId(485)]
		Sheets Sheets { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(485)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		/// <summary>
		/// Worksheets holds only worksheets, while Sheets also includes chart sheets. The same
		/// position can therefore name a different sheet in each.
		/// </summary>
		[DispId(494)]
		Sheets Worksheets { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(494)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		/// <summary>
		/// AccessMode is the one parameter typed as an enum rather than a VARIANT, and when omitted
		/// it passes xlNoChange (1). The locale ID is appended after the twelve parameters.
		/// </summary>
		[LCIDConversion(12)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1925)]
		void SaveAs([In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Filename, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object FileFormat, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Password, [In]
			[MarshalAs(UnmanagedType.Struct)] [Optional]    object WriteResPassword, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object ReadOnlyRecommended, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]
			object CreateBackup, [In] [Optional] [DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)] XlSaveAsAccessMode AccessMode, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object ConflictResolution, [In] [MarshalAs(UnmanagedType.Struct)]
			[Optional]    object AddToMru, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object TextCodepage, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object TextVisualLayout, [In] [MarshalAs(UnmanagedType.Struct)] [Optional]
			object Local);
	}
}
