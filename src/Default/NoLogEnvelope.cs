using Akka.Actor;
using Akka.Event;

namespace Petabridge.Cmd.Host.Default
{
    /// <summary>
    /// Used to envelope messages that we don't want to log.
    /// </summary>
    internal sealed class NoLogEnvelope<T>
    {
        /// <summary>
        /// Stores the message as given, with no null check or copy of it.
        /// </summary>
        public NoLogEnvelope(T msg)
        {
            Msg = msg;
        }

        /// <summary>
        /// Read-only after construction, so the wrapped message cannot be swapped.
        /// </summary>
        public T Msg { get; }
    }
}
