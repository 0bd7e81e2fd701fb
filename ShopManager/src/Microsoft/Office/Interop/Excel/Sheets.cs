/*
 * Declares Excel's sheet collection as used here: sheets are added with Add and fetched by name or
 * 1-based position through the default indexer.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Collections;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("000208D7-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	public interface Sheets : IEnumerable {
		/// <summary>
		/// LCIDConversion(4) has the runtime pass the locale ID as a fifth argument after Type; the
		/// new sheet comes back as an untyped IDispatch object.
		/// </summary>
		[LCIDConversion(4)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(181)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object Add([In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Before, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object After, [In] [MarshalAs(UnmanagedType.Struct)] [Optional] object Count, [In]
			[MarshalAs(UnmanagedType.Struct)] [Optional]    object Type);

		[IndexerName("_Default")]
		[DispId(0)]
		object this[[In] [MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}
}
