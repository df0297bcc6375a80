namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using BRIRONO.KioWare.Licensing;
    using BRIRONO.Shared.UtilityLib;
    using Microsoft.Win32;

    internal enum MessageDirection
    {
        Request = 0x01,
        Response = 0x02
    }

    /// <summary>
    /// Numbers travel on the wire; 1 to 5 follow NoOp in order, 6 is unused and SetEndpointVisible
    /// is pinned at 7.
    /// </summary>
    internal enum MessageCommand
    {
        KillConnection = -1,
        NoOp = 0,
        GetEndpointInfo,
        IncomingCall,
        OutgoingCall,
        CallTerminated,
        GetUserList,
        SetEndpointVisible = 7,
        UpdateUserListEntry,
        EndpointRegistered,
        EndpointNameLookup
    }

    /// <summary>
    /// Note:
    /// These codes are used as close status codes and must always be 4000 or greater.
    /// </summary>
    internal enum TerminateReason
    {
        [StringValue( "" )]
        Unknown = 4000,

        [StringValue( "Your company is not currently active." )]
        CompanyNotActive = 4001,

        /// <summary>
        /// Implicit values: 4002 and 4003 here. 4004 is unused because NoCredentials is pinned at
        /// 4005.
        /// </summary>
        [StringValue( "Company endpoint limit reached." )]
        CompanyEndpointLimit,

        [StringValue( "User already logged in." )]
        UserEndpointLimit,

        [StringValue( "No credentials supplied" )]
        NoCredentials = 4005,

        /// <summary>
        /// Continues from 4005, so InvalidCredentials is 4006 and the list ends with
        /// KioskAuthKeyChanged at 4017.
        /// </summary>
        [StringValue( "Username and/or Password are incorrect." )]
        InvalidCredentials,

        [StringValue( "Your company account has expired." )]
        CompanyExpired,

        [StringValue( "This user is not active." )]
        UserNotActive,

        [StringValue("Endpoint register timeout")]
        RegisterTimeout,

        [StringValue("Unsupported client.")]
        UnsupportedClient,

        [StringValue("Call ping timeout.")]
        CallPingTimeout,

        [StringValue("Company status changed")]
        CompanyStatusChanged,

        [StringValue("Company deleted")]
        CompanyDeleted,

        [StringValue("User deleted")]
        UserDeleted,

        [StringValue("User status changed")]
        UserStatusChanged,

        [StringValue("User logged in from another location.")]
        UserForcedLogin,

        [StringValue("Kiosk auth key changed.")]
        KioskAuthKeyChanged
    }

    internal enum IncomingCallType
    {
        Normal = 0,
        Conference,
        Queue
    }

    internal enum EndpointNameType
    {
        User = 0,
        Kiosk,
        Group
    }

    /// <summary>
    /// WARNING: The values here are _not_ ordinal.
    /// Once values have been played out to db records, do not CHANGE them (ie. don't use ordinal values)
    /// You can add _new_ values to the ends of the lists.
    /// </summary>
    internal enum ClientType
    {
        Unknown = 0,
        KioWareWindows = 1,
        KioWareAndroid = 2,
        AppWindows = 3
    }

    /// <summary>
    /// ErrorCodes are a grouping of information about why an error was reported.
    /// </summary>
    internal enum ErrorCodes
    {
        Unknown = 0,

        Exception,
        CallTerminated,
        CallCancelled,
        CallAnswered,
        InvalidEndpointId,
        NoEndpointsAvailable,
        OutgoingCallThrottle,
        InvalidChannelId
    }

    internal enum CallEncryptionModes
    {
        None = 0,
        AgoraAES128,
        AgoraAES256
    }

    internal enum CallLogParticipantTypes
    {
        None = 0,
        Originator,
        Rejected,
        Busy,
        Accepted,
        Missed
    }

    internal enum CallLogEndpointTypes
    {
        User = 0,
        Kiosk
    }

    internal enum UserFlagMacros : Int64
    {
        None = 0,
        /// <summary>
        /// All 64 bits set, as -1 in two's complement.
        /// </summary>
        AllBits = -1,

        /// <summary>
        /// 64 + 32 + 16 + 4 + 2 + 1 == 119
        /// </summary>
        KioskDefault = (Int64)( UserFlags.Active | UserFlags.GetUserCalls | UserFlags.GetKioskCalls | UserFlags.CallUsers | UserFlags.CallKiosks | UserFlags.CallGroups ),
    }

    [Flags]
    internal enum UserFlags : Int64
    {
        None = 0,
        /// <summary>
        /// Every bit except Active, so this grants every permission but not active status.
        /// </summary>
        MASTEROFTHEUNIVERSE = ~Active,

        Active = 1,
        GetUserCalls = 2,
        GetKioskCalls = 4,
        /// <summary>
        /// 8 is skipped; no flag uses it.
        /// </summary>
        CallUsers = 16,
        CallKiosks = 32,
        CallGroups = 64,
        CreateUsers = 128,
        ModifyUsers = 256,
        DeleteUsers = 512,
        WebAdmin = 1024,

        ViewCompanyInfo = 2048,
        CreateGroups = 4096,
        ModifyGroups = 8192,
        DeleteGroups = 16384,
        ModifyCompany = 32768,
        ViewCallLogs = 65536
    }

    [Flags]
    internal enum GroupFlags : Int64
    {
        None = 0,
        CallGroup = 1,
        GetGroupCalls = 2
    }

    [Flags]
    internal enum CompanyFlags : Int64
    {
        None = 0,
        Active = 1,
        Demo = 2
    }

    [Flags]
    internal enum CallTerminateReasons : Int64
    {
        Unknown = 0,
        RingTimeout = 1,
        Rejected = 2,
        Busy = 4,
        EndpointDisconnect = 8,
        PingMismatch = 16,
        MessageSendFailure = 32,

        NoEndpointsAvailable = 64,
        InvalidChannelId = 128,
        AlreadyAnswered = 256,
        EndpointMessage = 512,
        AllAlone = 1024,

        EngineError = 2048,
        PingTimeout = 4096
    }
}
