/*
 * Sits between one command session and the actor that sends replies back to the client. It stamps
 * every response, plain or wrapped in NoLogEnvelope, with its own session id before passing it on.
 * It stops itself after the first final response, so it lives for exactly one exchange. Incoming
 * commands are checked against the session id and echoed back to their sender for processing.
 */
using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Common.Util;
using Petabridge.Cmd.Host.Default;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Used to ensure that all <see cref="CommandResponse"/> to a given command that
    /// originated on the client have the correct SessionId attached. 
    /// </summary>
    internal sealed class SessionSequencer : ReceiveActor
    {
        private readonly IActorRef _commandActor;
        private readonly IActorRef _replyActor;
        /// <summary>
        /// Fixed at construction; every reply forwarded is rewritten to carry this id.
        /// </summary>
        private readonly long _sessionId;

        public SessionSequencer(IActorRef commandActor, IActorRef replyActor, long sessionId)
        {
            _commandActor = commandActor;
            _replyActor = replyActor;
            _sessionId = sessionId;

            Receive<CommandResponse>(rsp =>
            {
                rsp = rsp.WithSessionId(_sessionId);
                _replyActor.Tell(rsp);
                // Stopping here ends the session; any response that arrives later is not delivered
                // through this actor.
                if (rsp.Final)
                    Context.Stop(Self);
            });

            Receive<NoLogEnvelope<CommandResponse>>(response =>
            {
                var unwrapped = response.Msg.WithSessionId(_sessionId);
                // Wrapped again after stamping, so the reply actor receives the same envelope type
                // as the command actor sent.
                var rewrapped = new NoLogEnvelope<CommandResponse>(unwrapped);

                _replyActor.Tell(rewrapped);
                if (unwrapped.Final)
                    Context.Stop(Self);
            });

            Receive<Command>(c =>
            {
                // Only an InvokeCommand carries a session id; one with a mismatched id is dropped,
                // while a plain Command is still processed with a warning.
                if (c is InvokeCommand ic)
                {
                    // ensure command sessionId == session id
                    if (ic.SessionId != _sessionId)
                    {
                        _log.Error("Received command [{0}] with SessionId [{1}], but our SessionId is [{2}]! Dropping Command.",
                            ic.Command, ic.SessionId, _sessionId);
                        return; // no-op;
                    }
                }
                else
                {
                    _log.Warning(
                        "Received Command with no SessionId, even though our SessionId is [{0}]. Processing with warning.",
                        _sessionId);
                }

                // The check avoids formatting the command when debug logging is disabled.
                if (_log.IsDebugEnabled)
                    _log.Debug("Processing command [{0}] for SessionId [{1}]", c, _sessionId);

                // The controller sends each command with its module's palette actor as the sender.
                Sender.Tell(c);
            });
        }

        private readonly ILoggingAdapter _log = Context.GetLogger();
    }
}
