using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Host;
using Petabridge.Cmd.Util;
using Phobos.Actor.Common;
using Request = Petabridge.Cmd.Host.Command;
using Response = Petabridge.Cmd.Host.CommandResponse;

namespace Petabridge.Cmd.Host.Default.Logging
{
    /// <summary>
    /// Perpetually monitors the host's log messages and stores them in memory.
    ///
    /// Can be queried for: "all recent messages".
    /// </summary>
    internal sealed class LogMemorizer : ReceiveActor, INeverInstrumented
    {
        public const int DefaultMaxNumberOfMemorizedLogs = 50;

        private readonly FixedSizeStack<LogEvent> _logEvents;

        public LogMemorizer() : this(DefaultMaxNumberOfMemorizedLogs)
        {
        }

        public LogMemorizer(int logCount)
        {
            // The stack holds at most logCount entries, so older events are discarded once it is
            // full.
            _logEvents = new FixedSizeStack<LogEvent>(logCount);

            Receive<LogEvent>(l => _logEvents.Push(l));
            Receive<LogCmdMsgs.Peek>(PeekOne);
            Receive<LogCmdMsgs.PeekN>(PeekN);
        }

        protected override void PreStart()
        {
            // Subscription lives with the actor's lifetime; PostStop removes it so the stream does
            // not keep a stopped actor.
            Context.System.EventStream.Subscribe(Self, typeof(LogEvent));
        }

        protected override void PostStop()
        {
            Context.System.EventStream.Unsubscribe(Self, typeof(LogEvent));
        }

        private void PeekOne(LogCmdMsgs.Peek m)
        {
            if (_logEvents.Count == 0)
            {
                Sender.Tell(LogCmdMsgs.NoMatchingLogs);
                return;
            }

            Sender.Tell(new Response(_logEvents.Peek().ToString(), final: true));
        }

        private void PeekN(LogCmdMsgs.PeekN p)
        {
            // never return a log message that was less than the level requested
            var peekUpTo = _logEvents.Where(x => x.LogLevel() >= p.LogLevel).Reverse().ToList();

            // The count is capped at what is available, and a count of zero or less gives the
            // no-match reply.
            var numberToPeek = Math.Min(peekUpTo.Count, p.Count);

            if (numberToPeek <= 0)
            {
                Sender.Tell(LogCmdMsgs.NoMatchingLogs);
                return; // nothing can be returned
            }

            // send back all but the last message as non-final. This is to ensure correct status behavior.
            for (var i = 0; i < numberToPeek - 1; i++)
            {
                Sender.Tell(new Response(peekUpTo[i].ToString(), final: false));
            }

            // send back the last message as final
            Sender.Tell(new Response(peekUpTo[numberToPeek - 1].ToString(), true));
        }
    }
}
