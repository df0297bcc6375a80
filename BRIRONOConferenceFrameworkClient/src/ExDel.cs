/*
 * Declares the delegate types whose instances the constructor turns into native function pointers,
 * one for each callback slot. Each uses the Cdecl convention and marshals string arguments per
 * CharSet.Auto, so these signatures must match what the native library calls.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIRONO.Conference.Framework.ClientCommLib {
	internal partial class BrironoCFApi {
		private static class ExDel {
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnError(string msg);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnWarning(string msg);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnMsg(string msg);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnLeave();

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnAgoraStats(int users, int callSec, int rxBytes, int txBytes);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnUserJoined(int uid);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnUpdateGui();

			/// <summary>
			/// wnd is a native window handle that OnDrawNoVideo paints through Graphics.FromHwnd,
			/// and maxW and maxH set the cached bitmap's size.
			/// </summary>
			[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public delegate void OnDrawNoVideo(IntPtr /*HWND*/ wnd, int maxW, int maxH);
		}
	}
}
