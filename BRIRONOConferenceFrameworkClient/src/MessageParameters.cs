/*
 * Defines the JSON payloads a Message carries for each command: endpoint names, user lists and
 * single-entry updates, endpoint registration, outgoing and incoming calls with their answers,
 * call endings, connection endings and visibility. Every property is bound to a short JSON key
 * through JsonPropertyAttrib, an alias for Newtonsoft's JsonPropertyAttribute. Renaming a C#
 * property therefore leaves the wire format unchanged, but changing a key breaks it. The same
 * letter means different things in different types: "I" is an endpoint id in UserListEntry but a
 * call or channel id in the call payloads.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System.Collections.Generic;
    using JsonPropertyAttrib = Newtonsoft.Json.JsonPropertyAttribute;

    /// <summary>
    /// Base of the parameters a Message carries.
    /// </summary>
    internal class MessageParameters : JsonableObj
    { }

    /// <summary>
    /// A target is named by Type and Name together, so the same Name can stand for a user, a kiosk
    /// or a group.
    /// </summary>
    internal class EndpointName : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "T" )]
        public EndpointNameType Type
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "N" )]
        public string Name
        { get; set; }
    }

    /// <summary>
    /// The members inherited from EndpointDisplayName are serialized alongside I, O and G.
    /// GroupMembers nests the same type, so a group entry holds member entries of the same shape.
    /// </summary>
    internal class UserListEntry : EndpointDisplayName
    {
        /// <summary>
        /// Null while the endpoint is offline, and for groups.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "I" )]
        public int? EndpointId
        { get; set; }

        /// <summary>
        /// Nullable, so an entry can carry no on-call value at all.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "O" )]
        public bool? IsOnCall
        { get; set; }

        /// <summary>
        /// A group's online members.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "G" )]
        public List<UserListEntry> GroupMembers
        { get; set; }
    }

    /// <summary>
    /// The initializers give an empty list rather than null both for a newly built instance and for
    /// one deserialized from JSON that omits a key.
    /// </summary>
    internal class UserListResponseParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "U" )]
        public List<UserListEntry> Users
        { get; set; } = new List<UserListEntry>();

        [JsonPropertyAttrib( PropertyName = "K" )]
        public List<UserListEntry> Kiosks
        { get; set; } = new List<UserListEntry>();

        [JsonPropertyAttrib( PropertyName = "G" )]
        public List<UserListEntry> Groups
        { get; set; } = new List<UserListEntry>();
    }

    /// <summary>
    /// Adds no members; it is UserListEntry's shape under a separate type.
    /// </summary>
    internal class UpdateUserListEntryParams : UserListEntry
    { }

    internal class EndpointInfo : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "I" )]
        public int Id
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "A" )]
        public string APIKey
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "N" )]
        public string DisplayName
        { get; set; }
    }

    /// <summary>
    /// Adds no members; it is EndpointInfo's shape under a separate type.
    /// </summary>
    internal class EndpointRegisteredParams : EndpointInfo
    { }

    internal class OutgoingCallParams : MessageParameters
    {
        /// <summary>
        /// One request can name several targets, each an EndpointName of any type.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "E" )]
        public List<EndpointName> Endpoints
        { get; set; }

        /// <summary>
        /// True: every target that answers joins; false: a queue call, the first answer takes it.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "C" )]
        public bool IsConference
        { get; set; }
    }

    internal class OutgoingCallResponseParams : MessageParameters
    {
        /// <summary>
        /// long, unlike the int endpoint id.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "I" )]
        public long CallId
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "K" )]
        public string EncryptionKey
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "M" )]
        public CallEncryptionModes EncryptionMode
        { get; set; }
    }

    internal class IncomingCallParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "I" )]
        public long ChannelId
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "T" )]
        public IncomingCallType CallType
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "N" )]
        public string RemoteDisplayName
        { get; set; }
    }

    /// <summary>
    /// Carries the channel id back with the answer, and with it the encryption key and mode.
    /// </summary>
    internal class IncomingCallResponseParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "A" )]
        public bool Accept
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "I" )]
        public long ChannelId
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "K" )]
        public string EncryptionKey
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "M" )]
        public CallEncryptionModes EncryptionMode
        { get; set; }
    }

    internal class CallTerminatedParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "I" )]
        public long CallId
        { get; set; }

        [JsonPropertyAttrib( PropertyName = "R" )]
        public CallTerminateReasons Reasons
        { get; set; }
    }

    /// <summary>
    /// Unlike CallTerminatedParams, it has no call id, only a TerminateReason.
    /// </summary>
    internal class TerminateParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "R" )]
        public TerminateReason Reason
        { get; set; }
    }

    internal class SetEndpointVisibleParams : MessageParameters
    {
        /// <summary>
        /// Visible is a plain bool, so a payload that omits it deserializes as false.
        /// </summary>
        [JsonPropertyAttrib( PropertyName = "V" )]
        public bool Visible
        { get; set; }
    }
}
