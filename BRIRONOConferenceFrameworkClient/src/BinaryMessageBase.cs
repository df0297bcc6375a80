/*
 * Frames binary messages as one command byte followed by the raw payload bytes. ToBinary writes
 * that frame. FromBinary reads the first byte, picks InCallPingBinaryMessage for InCallPing and
 * BinaryMessage for anything else, then passes the remaining bytes to that subclass's Payload
 * setter, which decodes them.
 */
using System.IO;
using System.Linq;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    internal abstract class BinaryMessageBase
    {
        protected BinaryMessageBase(BinaryMessageCommand command)
        {
            Command = command;
        }

        public BinaryMessageCommand Command { get; private set; }

        protected abstract byte[] Payload { get; set; }

        public virtual byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte((byte)Command);

                var payloadBytes = Payload;
                if (payloadBytes != null && payloadBytes.Length > 0)
                    ms.Write(payloadBytes, 0, payloadBytes.Length);

                return ms.ToArray();
            }
        }

        public static BinaryMessageBase FromBinary(byte[] bytes)
        {
            // Null or empty input gives a BinaryMessage whose command is
            // BinaryMessageCommand.Invalid instead of throwing.
            if (bytes == null || bytes.Length < 1)
                return new BinaryMessage();

            using (var ms = new MemoryStream(bytes, false))
            {
                // Any byte value casts to the enum, so an unknown command still produces a
                // BinaryMessage that carries the raw value.
                var command = (BinaryMessageCommand)ms.ReadByte();

                BinaryMessageBase ex;
                switch(command)
                {
                    case BinaryMessageCommand.InCallPing:
                        ex = new InCallPingBinaryMessage();
                        break;

                    default:
                        ex = new BinaryMessage(command);
                        break;
                }

                // A one-byte frame leaves Payload unset, so an InCallPing with no payload keeps a
                // null ChannelId.
                if(bytes.Length > 1)
                {
                    var payloadBytes = new byte[bytes.Length - 1];
                    ms.Read(payloadBytes, 0, payloadBytes.Length);
                    ex.Payload = payloadBytes;
                }

                return ex;
            }
        }
    }
}
