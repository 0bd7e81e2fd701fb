/*
 * Declares the one member of Excel's cell-interior COM interface used here, called late-bound
 * through IDispatch by its DispId.
 */
namespace Microsoft.Office.Interop.Excel {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[Guid("00020870-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[CompilerGenerated]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Interior {
		/// <summary>
		/// Marshalled as a VARIANT, so the colour is passed and returned as a boxed value.
		/// </summary>
		[DispId(99)]
		object Color { [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] [DispId(99)] [param: In]
			[param: MarshalAs(UnmanagedType.Struct)] set; }
	}
}
