/*
 * Declares the contract a GUI host implements for the conference client. The host supplies the
 * render surface handle, preview size limits, video profile choices, the no-video image path and
 * client info. It receives state pushes for preview, screen share, speaker level and mic mute. It
 * also gets callbacks for call, websocket, incoming-call and user-list events, plus log and
 * notification messages.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;

    internal interface IBrironoCFGui
    {
        IntPtr RenderSurfaceHandle { get; }
        double PreviewMaxWidth { get; }
        double PreviewMaxHeight { get; }

        bool PreviewMaxWidthIsPx { get; }
        bool PreviewMaxHeightIsPx { get; }

        /// <summary>
        /// These four are write-only: callers push state into the GUI and cannot read it back
        /// through this interface.
        /// </summary>
        bool PreviewGuiState { set; }
        bool ScreenShareGuiState { set; }
        int SpeakerGuiPercent { set; }
        bool MicMuteGuiState { set; }

        string NoVidSvgPath { get; }

        AgoraAPI.VideoProfileType AgoraVideoProfile { get; }
        bool SwapVideoProfileWH { get; }

        void OnCallStarted();
        void OnCallEnded( CallTerminateReasons reasons);
        void OnCallStats( int users, int callSec, int rxBytes, int txBytes );
        void OnUserJoined( int uid );

        void OnUpdateGui();

        void LogInfo( string m );
        void LogWarn( string m );
        void LogErr( string m );
        void NotifyMsg( string m );

        void OnWebSocketOpen();
        void OnReady( EndpointInfo ei );
        void OnWebSocketClose( int closeStatusCode );
        void OnWebSocketError( string msg, Message origMsg, int? closeStatusCode );
        void OnIncomingCall( Message m );
        void OnIncomingCallStatus( bool connected );

        void UpdateUserList( UserListResponseParams ulp );
        void UpdateUserListEntry( UserListEntry ule );

        ClientInfo ClientInfo { get; }
    }
}
