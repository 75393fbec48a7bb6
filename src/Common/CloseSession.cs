namespace Petabridge.Cmd.Common
{
    /// <summary>
    /// Sent by a client to end one of its sessions, along with whatever that session still runs.
    /// </summary>
    public sealed class CloseSession
    {
        public CloseSession(long sessionId)
        {
            SessionId = sessionId;
        }

        public long SessionId { get; }
    }
}
