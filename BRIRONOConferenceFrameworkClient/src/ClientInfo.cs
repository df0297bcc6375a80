namespace BRIRONO.Conference.Framework.ClientCommLib
{
    /// <summary>
    /// What the client tells the server about itself when it logs on.
    /// </summary>
    internal class ClientInfo
    {
        public int Revision
        { get; set; }

        public ClientType Type
        { get; set; }
    }
}
