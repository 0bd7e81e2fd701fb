/*
 * Declares the two Excel window properties used to split a sheet and freeze the rows above the
 * split.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("00020893-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Window {
		[DispId(650)]
		bool FreezePanes { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(650)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(650)] set; }

		/// <summary>
		/// Set SplitRow before setting FreezePanes to true. With SplitRow at 1, the first row stays
		/// in view while the sheet scrolls.
		/// </summary>
		[DispId(660)]
		int SplitRow { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(660)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(660)] set; }
	}
}
