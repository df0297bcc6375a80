/*
 * Carries an optional channel id in an InCallPing message, encoding it as an 8-byte big-endian
 * payload and decoding it back when FromBinary assigns the payload.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    internal class InCallPingBinaryMessage : BinaryMessageBase
    {
        public InCallPingBinaryMessage() : this(null)
        { }

        public InCallPingBinaryMessage(long? channelId) : base(BinaryMessageCommand.InCallPing)
        {
            ChannelId = channelId;
        }

        public long? ChannelId { get; protected set; }

        protected override byte[] Payload
        {
            get
            {
                // A null ChannelId gives no payload, so ToBinary emits only the command byte.
                if (!ChannelId.HasValue)
                    return null;

                long channelId = ChannelId.Value;
                var bytes = new byte[8];
                // Fills the array from the last byte, so channel id 258 (0x0102) becomes 00 00 00
                // 00 00 00 01 02.
                for(int i = 7; i >= 0; --i)
                {
                    bytes[i] = (byte)(channelId & 0xFF);
                    channelId >>= 8;
                }

                return bytes;
            }
            set
            {
                // Any payload other than exactly 8 bytes clears ChannelId instead of throwing.
                if(value == null || value.Length != 8)
                {
                    ChannelId = null;
                    return;
                }

                long val = 0;
                for(int i=0; i<8; i++)
                {
                    val <<= 8;
                    val |= (value[i] & 0xFF);
                }

                ChannelId = val;
            }
        }
    }
}
