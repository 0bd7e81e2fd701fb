/*
 * Declares the few members of Excel's Range interface that this program calls, each dispatched
 * late-bound by DispId; a Range can also be enumerated cell by cell.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("00020846-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Range : IEnumerable {
		/// <summary>
		/// Sizes the range's columns or rows to fit their contents; the VARIANT result comes back
		/// boxed as object.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[DispId(237)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object AutoFit();

		[DispId(241)]
		Range Columns { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(241)] [return: MarshalAs(UnmanagedType.Interface)] get; }

		/// <summary>
		/// The default member: Cells[1, 2] reads or writes the cell at row 1, column 2. Both
		/// indexes are optional VARIANTs, and C# sees the indexer under the name _Default.
		/// </summary>
		[DispId(0)]
		[IndexerName("_Default")]
		object this[[In] [MarshalAs(UnmanagedType.Struct)] [Optional] object RowIndex, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object ColumnIndex] { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(0)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] [param: Optional] set; }

		/// <summary>
		/// Gives the range's fill formatting, whose Color can then be set.
		/// </summary>
		[DispId(129)]
		Interior Interior { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(129)] [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
