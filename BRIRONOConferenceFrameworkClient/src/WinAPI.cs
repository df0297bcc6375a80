namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    using UInt32  = System.UInt32;

    using BOOL    = System.Boolean;
    using POINTER = System.IntPtr;
    using HMONITOR = System.IntPtr;
    using HWND    = System.IntPtr;

    //--------------------
    // WorkaroundStruct
    //--------------------
    /// <summary>
    /// References to the [StructLayout( LayoutKind.Explicit )] struct
    /// in documentation of other structurs can only be done
    /// using the "see cref" cross-reference.
    /// </summary>
    [StructLayout( LayoutKind.Explicit )]
    internal struct WorkaroundStruct
    {
        [FieldOffset( 0 )][MarshalAs( UnmanagedType.I4 )]
        public int myField1;
    }

    /// <summary>
    /// Keeps the display awake and turns the screen saver off during calls.
    /// </summary>
    internal static class WinAPI
    {
        //-------------------
        // ExecutionState
        //-------------------
        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
        /// This is a bit mask of "flags" that may be |'ed together rather than a true C# enum
        /// The marshalling is very sensitive here so UInt32 and not Int32 for both the enum and retVal
        /// of the external call
        /// </summary>
        [SuppressMessage( "Style", "IDE1006:Naming Styles", Justification = "Matches the WinAPI" )]
        [SuppressMessage( "Design", "CA1069:Enums should not have duplicate values" )]
        [Flags]
        private enum ExecutionState : UInt32
        {
            AwayModeRequired = 0x00000040,
            /// <summary>
            /// Continuous makes the state persist until the next call, not just reset a single idle
            /// timer.
            /// </summary>
            Continuous = 0x80000000,
            DisplayRequired = 0x00000002,
            SystemRequired = 0x00000001
        }

        //------------------
        // _cExecutionState
        //------------------
        private static ExecutionState _cExecutionState = ExecutionState.Continuous;

        //--------------------------
        // SetThreadExecutionState
        //--------------------------
        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
        /// </summary>
        /// <param name="esFlags">A set of flags containing the desired thread's execution requests</param>
        /// <returns>The previous execution state, or zero if the call failed</returns>
        [DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError = true )]
        private static extern ExecutionState SetThreadExecutionState( ExecutionState esFlags );

        //--------------------------
        // SetThreadExecutionState
        //--------------------------
        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
        /// </summary>
        /// <param name="displayRequired">Whether the display is required; null leaves it unchanged</param>
        /// <param name="systemRequired">Whether the system is required; null leaves it unchanged</param>
        /// <returns>TRUE returned if the state was actually changed, FALSE if no change, or an error
        /// occurred setting the state</returns>
        public static BOOL SetThreadExecutionState( bool? displayRequired = null, bool? systemRequired = null )
        {
            // Starts from the last requested state, so a null argument keeps that flag as it was.
            var esNewState = _cExecutionState;

            if( displayRequired != null )
            {
                if( displayRequired.Value )
                     esNewState |= ExecutionState.DisplayRequired;
                else esNewState &= ~ExecutionState.DisplayRequired;
            }
            if( systemRequired != null )
            {
                if( systemRequired.Value )
                     esNewState |= ExecutionState.SystemRequired;
                else esNewState &= ~ExecutionState.SystemRequired;
            }

            // Skip the call when the new state is the same as the old state
            if( esNewState == _cExecutionState )
                return false;
            // Recorded before the native call, so after a failure the cached state still reports
            // the new flags.
            _cExecutionState = esNewState;

            // reference: https://msdn.microsoft.com/en-us/library/windows/desktop/aa372891%28v=vs.85%29.aspx
            return SetThreadExecutionState( _cExecutionState ) != 0;
        }

        //-----------------------
        // ScreenSaverHelper
        //-----------------------
        public static class ScreenSaverHelper
        {
            // Reference: https://docs.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfoa

            //-------------
            // SPI_xxx
            //-------------
            private const UInt32 SPI_GETSCREENSAVEACTIVE = 0x0010;
            /// <summary>
            /// Flag values for SystemParametersInfo; screen-saver activity is read once and toggled
            /// with SPIF_SENDCHANGE.
            /// </summary>
            private const UInt32 SPI_SETSCREENSAVEACTIVE = 0x0011;

            //-------------
            // SPIF_xxx
            //-------------

            private const UInt32 SPIF_SENDCHANGE = 0x0002;

            //-------------------------
            // _bScreenSaverActive
            //-------------------------
            // Static initializer will fetch initial state
            private static BOOL _bScreenSaverActive;

            //---------------------
            //static initializer
            //--------------------
            static ScreenSaverHelper()
            {
                // Records whether the screen saver was on before any call changes it; restore
                // depends on this value.
                SystemParametersInfo( SPI_GETSCREENSAVEACTIVE, 0,
                    ref _bScreenSaverActive, 0 );
            }

            //---------------------
            // DisableScreenSaver
            //---------------------
            public static BOOL DisableScreenSaver()
            {
                // Nothing to do when the screen saver was already off.
                if( _bScreenSaverActive )
                {
                    if( SystemParametersInfo( SPI_SETSCREENSAVEACTIVE, 0, POINTER.Zero, SPIF_SENDCHANGE ) == false )
                    {
                        // Clearing the flag on failure makes a later restore do nothing, so a
                        // setting that could not be changed is left alone.
                        _bScreenSaverActive = false;
                        Framework.Logging.Log.Err( "Unable to disable the Windows screen saver.  Does a Group Policy set a Screen Saver policy for this machine?" );
                        return false;
                    }
                }
                return true;
            }

            //--------------------------
            // RestoreScreenSaverState
            //--------------------------
            public static BOOL RestoreScreenSaverState()
            {
                // Turns the screen saver back on only if it was on when the helper was first used.
                if( _bScreenSaverActive )
                {
                    if( SystemParametersInfo( SPI_SETSCREENSAVEACTIVE, 1, POINTER.Zero, SPIF_SENDCHANGE ) == false )
                    {
                        Framework.Logging.Log.Err( "Unable to restore the Windows screen saver.  Does a Group Policy set a Screen Saver policy for this machine?" );
                        return false;
                    }
                }

                return true;
            }

            //-------------------------
            // SystemParametersInfo
            //-------------------------
            // This is basically a "catch all" getter/setter for all sorts of Windows configuration values.
            // Depending on the action, the data parameter may point to a bool or be unused.
            // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724947(v=vs.85).aspx
            [DllImport("user32.dll")]
            private static extern BOOL SystemParametersInfo( UInt32 action, UInt32 param, ref BOOL data, UInt32 fWinIni );
            /// <summary>
            /// Overload for actions that take no data buffer; callers pass IntPtr.Zero.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern BOOL SystemParametersInfo( UInt32 action, UInt32 param, POINTER pData, UInt32 fWinIni );
        }
    }
}
