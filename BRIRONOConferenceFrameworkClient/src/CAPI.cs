/*
 * Declares the native library's exported C functions for this class: creating the engine instance,
 * joining and leaving rooms, preview, speaker and mic control, device lists, and native memory
 * release. All use the Cdecl convention. Except for CreateBrironoCF, MemAlloc, MemFree and the
 * Util_ lists, each function takes the engine handle as its first argument, so CreateBrironoCF
 * must succeed before the others mean anything. Strings go out per CharSet.Auto, which on Windows
 * means UTF-16, except for the device setters and DoOnLeaveTasks, which use ANSI.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace BRIRONO.Conference.Framework.ClientCommLib {
	internal partial class BrironoCFApi {
		/// <summary>
		/// P/Invoke entry points of the native library. Every p argument is the handle returned by
		/// CreateBrironoCF.
		/// </summary>
		internal static class CAPI {
			/// <summary>
			/// pAppCallbacks is marshalled as a C array of function pointers in the order fixed by
			/// the constructor, and appCallbacksLen tells the native side how many entries it
			/// holds.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern IntPtr /*BrironoCF* */ CreateBrironoCF(EngineType apiType, IntPtr[] /*CallbackDelegate** */ pAppCallbacks, int appCallbacksLen);

			/// <summary>
			/// Each IsPx flag goes with the preview limit before it, and all four values come
			/// straight from the GUI.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern int InitAgora_BrironoCF(IntPtr /*BrironoCF**/ p, string svcApiKey, double previewMaxW, double previewMaxH,
				bool previewMaxWIsPx, bool previewMaxHIsPx);

			/// <summary>
			/// A bool without MarshalAs is read as a 4-byte Win32 BOOL, so the native side must
			/// return that width; the same holds for every bool argument and return here.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool IsConnected_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void SetUid_BrironoCF(IntPtr p, int uid);

			/// <summary>
			/// The defaults apply only when a caller omits arguments; JoinRoom passes every
			/// argument, with info always null.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern int JoinRoom_BrironoCF(IntPtr p, IntPtr /*HWND*/ renderWnd, string name, string info = null,
				string pw = null, string encrMode = null, int agoraProfile = 30, bool swapWH = false);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void Leave_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool SetPreview_BrironoCF(IntPtr p, bool on);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool IsPreviewEnabled_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void SetSpeakerVolume_BrironoCF(IntPtr p, double perc);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern double GetSpeakerVolume_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void MuteMic_BrironoCF(IntPtr p, bool v);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool IsMicMuted_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void MuteLocalVideo_BrironoCF(IntPtr p, bool v);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool IsLocalVideoMuted_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern int ShareScreen_BrironoCF(IntPtr p, IntPtr /*HWND*/ captureWnd);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern bool IsScreenShared_BrironoCF(IntPtr p);

			/// <summary>
			/// Returns a null-terminated array of string pointers that the caller owns.
			/// ProcessDeviceList copies and frees it, so nothing may read the array after that.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* GetAllVideoDevices_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* GetAllSpeakerDevices_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* GetAllMicDevices_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern IntPtr GetCurrentVideoDeviceId_BrironoCF(IntPtr p);

			/// <summary>
			/// The device setters marshal the id as ANSI, the same encoding ProcessDeviceList uses
			/// to read names from the lists.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
			public static extern int SetVideoDeviceById_BrironoCF(IntPtr p, string v);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
			public static extern int SetSpeakerDeviceById_BrironoCF(IntPtr p, string v);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
			public static extern int SetMicDeviceById_BrironoCF(IntPtr p, string v);

			/// <summary>
			/// Called on both leave paths: the engine-initiated one in OnLeave and the
			/// server-initiated one on CallTerminated.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
			public static extern void DoOnLeaveTasks_BrironoCF(IntPtr p);

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern IntPtr MemAlloc(int size);

			/// <summary>
			/// Releases blocks from the native library's allocator; ProcessDeviceList calls it on
			/// each device string and then on the list array.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public static extern void MemFree(IntPtr m);

			/// <summary>
			/// Takes no engine handle and returns a list with the same ownership rules as the
			/// handle-based versions.
			/// </summary>
			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* Util_GetAllVideoDevicesBrironoCF();

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* Util_GetAllSpeakerDevicesBrironoCF();

			[DllImport("BRIRONO_CF_NativeLib", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
			public unsafe static extern IntPtr* Util_GetAllMicDevicesBrironoCF();
		}
	}
}
