/*
 * Concrete message for any command without a dedicated subclass; it stores and returns its payload
 * as raw, undecoded bytes.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    internal class BinaryMessage : BinaryMessageBase
    {
        public BinaryMessage() : this(BinaryMessageCommand.Invalid)
        { }
        public BinaryMessage(BinaryMessageCommand command) : base(command)
        { }

        protected override byte[] Payload { get; set; }
    }
}
