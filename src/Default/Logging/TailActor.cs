/*
 * Serves live log tails and handles log writes, switching between two behaviors. In WaitingForCmd
 * it has no subscribers and does not listen to the event stream. The first LiveTail records the
 * sender with its minimum level, watches it, subscribes to LogEvent and switches to Streaming,
 * where every event is fanned out to each subscriber whose level it meets. When cancellation or
 * termination removes the last subscriber, it unsubscribes and returns to WaitingForCmd. Peek
 * messages are forwarded to the memorizer in both behaviors, so the original sender receives the
 * memorizer's reply.
 */
using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Common.Util;
using Phobos.Actor.Common;
using Request = Petabridge.Cmd.Host.Command;
using Response = Petabridge.Cmd.Host.CommandResponse;

namespace Petabridge.Cmd.Host.Default.Logging
{
    /// <summary>
    /// Handles:
    /// - delegating all peek queries to <see cref="LogMemorizer"/>;
    /// - writing requested log events and confirming each write;
    /// - responding to all tail requests;
    /// - maintains N concurrent live tail subscribers;
    /// </summary>
    internal sealed class TailActor : ReceiveActor,INeverInstrumented
    {
        private readonly IActorRef _logMemorizer;

        public TailActor(IActorRef logMemorizer)
        {
                _logMemorizer = logMemorizer;

            // Installs the initial behavior; the subscriber dictionary starts empty.
            WaitingForCmd();
        }

        private readonly ILoggingAdapter _log = Context.GetLogger();

        public void WaitingForCmd()
        {
            Receive<LogCmdMsgs.WriteLog>(write => { HandleWrite(write); });
            Receive<LogCmdMsgs.Peek>(a => _logMemorizer.Forward(a));
            Receive<LogCmdMsgs.PeekN>(a => _logMemorizer.Forward(a));
            // The event stream subscription is made only here, on the first subscriber, so each
            // LogEvent reaches this actor at most once.
            Receive<LogCmdMsgs.LiveTail>(tail =>
            {
                // subscribe
                _subscribers[Sender] = tail.LogLevel;

                // watch the sender for termination
                Context.Watch(Sender);
                Context.System.EventStream.Subscribe(Self, typeof(LogEvent));
                Become(Streaming);
            });
            // A watched subscriber can terminate after it has been removed; CleanupSubscriber
            // ignores actors that are not in the dictionary.
            Receive<Terminated>(t => CleanupSubscriber(t.ActorRef));
            // Nothing to cancel, but cancel always completes.
            Receive<LogCmdMsgs.CancelTail>(c => Sender.Tell(Response.Empty));
        }

        public void Streaming()
        {
            Receive<LogEvent>(l =>
            {
                foreach (var kvp in _subscribers)
                {
                    // Each subscriber has its own threshold: a subscriber at WarningLevel receives
                    // warning and error events but not info or debug events.
                    if (l.LogLevel() >= kvp.Value)
                    {
                        // Responses are non-final, so the session stays open for more events. The
                        // NoLogEnvelope wrapper marks these messages as ones that should not
                        // themselves be logged.
                        kvp.Key.Tell(new NoLogEnvelope<Response>(new Response(l.ToString(), false)));
                    }
                }
            });

            Receive<LogCmdMsgs.WriteLog>(write => { HandleWrite(write); });

            // Already subscribed to the event stream, so a new subscriber is only recorded and
            // watched.
            Receive<LogCmdMsgs.LiveTail>(tail =>
            {
                // additional tail subscriber
                _subscribers[Sender] = tail.LogLevel;
                Context.Watch(Sender);
            });
            // Replies with an empty response even if the sender was not subscribed, so a cancel
            // always completes.
            Receive<LogCmdMsgs.CancelTail>(c =>
            {
                CleanupSubscriber(Sender);
                Context.Unwatch(Sender);
                Sender.Tell(Response.Empty);
            });
            Receive<LogCmdMsgs.Peek>(a => _logMemorizer.Forward(a));
            Receive<LogCmdMsgs.PeekN>(a => _logMemorizer.Forward(a));

            Receive<Terminated>(t => CleanupSubscriber(t.ActorRef));
        }

        /// <summary>
        /// Removing the last subscriber stops event delivery. Without this, the actor would keep
        /// receiving every LogEvent and stay in Streaming with no one to send to.
        /// </summary>
        private void CleanupSubscriber(IActorRef subscriber)
        {
            if (_subscribers.ContainsKey(subscriber))
            {
                _subscribers.Remove(subscriber);

                // stop watching - we don't need to anymore
                if (_subscribers.Count == 0)
                {
                    Context.System.EventStream.Unsubscribe(Self, typeof(LogEvent));
                    Become(WaitingForCmd);
                }
            }
        }

        /// <summary>
        /// Keyed by subscriber actor; a second LiveTail from the same subscriber overwrites its
        /// level instead of adding an entry.
        /// </summary>
        private Dictionary<IActorRef, LogLevel> _subscribers = new();

        private void HandleWrite(LogCmdMsgs.WriteLog write)
        {
            // The write goes through this actor's logger, so it also becomes a LogEvent that the
            // memorizer stores and that any live tail receives.
            _log.Log(write.LogLevel, write.Msg);


            // The confirmation is final and shows the level enum's name, for example "Wrote:
            // [InfoLevel][hello]".
            Sender.Tell(new Response($"Wrote: [{write.LogLevel}][{write.Msg}]", true));
        }
    }
}
