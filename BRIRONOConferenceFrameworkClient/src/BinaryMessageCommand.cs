using BRIRONO.Shared.UtilityLib;

using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonPropAttrib = Newtonsoft.Json.JsonPropertyAttribute;
using RequiredAttrib = Newtonsoft.Json.Required;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    /// <summary>
    /// This enum names the binary message commands.
    /// WARNING: BinaryMessageCommand values must never be changed once implemented as released
    /// since these values go out to a public API!!
    /// </summary>
    internal enum BinaryMessageCommand : byte
    {
        /// <summary>
        /// Command byte values shared with the server; changing one breaks compatibility.
        /// </summary>
        NoOp             = 0x00,
        InCallPing       = 0x01,
        RemoteVideoInfo  = 0x02,

        /// <summary>
        /// This must match BrironoCFSocket.PING_CMD
        /// </summary>
        SocketPing       = (byte) '*',

        /// <summary>
        /// The command of a BinaryMessage made without one, e.g. from an empty frame.
        /// </summary>
        Invalid          = 0xFF
    }

}
