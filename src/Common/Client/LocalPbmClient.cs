/*
 * Each RunCommand call becomes a session: the client takes a new session id, creates an unbounded
 * channel, hands both to LocalClientActor and yields whatever the channel receives. The actor asks
 * the listener for a controller when it starts and stashes every message until ClientOpen names
 * one. From then on it forwards runs and session closes to the controller and routes each response
 * to its session's channel by session id. When the controller terminates, every open channel gets
 * an errored response and is completed, and so does every later run.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Akka.Actor;
using Petabridge.Cmd.Host;
using Petabridge.Cmd.Host.Default;

namespace Petabridge.Cmd.Common.Client
{
    /// <summary>
    /// An in-process client: runs commands through the same controller, sessions and palettes as
    /// a client that connects over TCP.
    /// </summary>
    public sealed class LocalPbmClient : IPbmClient
    {
        private readonly IActorRef _clientActor;
        private long _lastSessionId;

        public LocalPbmClient(IActorRefFactory factory, IActorRef cmdListener)
        {
            _clientActor = factory.ActorOf(Props.Create(() => new LocalClientActor(cmdListener)));
        }

        public async IAsyncEnumerable<CommandResponse> RunCommand(Command command,
            [EnumeratorCancellation] CancellationToken token = default)
        {
            // Interlocked.Increment keeps ids unique across concurrent calls on one client; the
            // first id is 1, so no session uses 0.
            var sessionId = Interlocked.Increment(ref _lastSessionId);
            var responses = Channel.CreateUnbounded<CommandResponse>();
            var final = false;
            _clientActor.Tell(new LocalClientActor.Run(new InvokeCommand(command, sessionId), responses.Writer));

            // Cancelling completes the writer, so ReadAllAsync ends once the buffered responses
            // are read, and the finally block then closes the session.
            using (token.Register(() => responses.Writer.TryComplete()))
            {
                try
                {
                    await foreach (var response in responses.Reader.ReadAllAsync())
                    {
                        // The finally block reads this flag whether the loop ended on a final
                        // response, on cancellation, or because the caller disposed the enumerator
                        // early.
                        final = response.Final;
                        yield return response;
                    }
                }
                finally
                {
                    // Cancelled, or left before the final response: end the session on the host.
                    if (!final)
                        _clientActor.Tell(new CloseSession(sessionId));
                }
            }
        }
    }

    /// <summary>
    /// Connects to the listener as an in-process client and routes each response to its session.
    /// </summary>
    internal sealed class LocalClientActor : ReceiveActor, IWithUnboundedStash
    {
        public sealed class Run : INoSerializationVerificationNeeded
        {
            public Run(InvokeCommand command, ChannelWriter<CommandResponse> responses)
            {
                Command = command;
                Responses = responses;
            }

            public InvokeCommand Command { get; }

            public ChannelWriter<CommandResponse> Responses { get; }
        }

        private readonly IActorRef _cmdListener;
        private readonly Dictionary<long, ChannelWriter<CommandResponse>> _sessions = new();
        private IActorRef _controller;

        public LocalClientActor(IActorRef cmdListener)
        {
            _cmdListener = cmdListener;

            // Commands sent before the controller is open wait for it.
            Receive<PbmClientProtocol.ClientOpen>(open =>
            {
                _controller = open.Controller;
                Context.Watch(_controller);
                Become(Connected);
                Stash.UnstashAll();
            });
            // Run and CloseSession sent before ClientOpen land here; UnstashAll replays them in
            // their original order once the actor is Connected.
            ReceiveAny(_ => Stash.Stash());
        }

        public IStash Stash { get; set; }

        private void Connected()
        {
            Receive<Run>(run =>
            {
                // Route finds the channel by this session id.
                _sessions[run.Command.SessionId] = run.Responses;
                _controller.Tell(run.Command);
            });
            Receive<CloseSession>(close =>
            {
                // With the entry removed, responses still in flight for this session are dropped
                // by Route.
                _sessions.Remove(close.SessionId);
                _controller.Tell(close);
            });
            Receive<CommandResponse>(Route);
            Receive<NoLogEnvelope<CommandResponse>>(envelope => Route(envelope.Msg));
            // The filter matches only the watched controller; Terminated for any other actor is
            // left unhandled.
            Receive<Terminated>(t => t.ActorRef.Equals(_controller), _ =>
            {
                // The host dropped this client: nothing pending or later will be answered.
                foreach (var session in _sessions.Values)
                    Disconnected(session);
                _sessions.Clear();
                // From here on only Run is handled: each new run at once gets the errored
                // response, which is final, and a completed channel, so RunCommand sends no
                // CloseSession for it.
                Become(() => Receive<Run>(run => Disconnected(run.Responses)));
            });
        }

        private void Route(CommandResponse response)
        {
            // Responses for a session that is unknown, closed or already finished are dropped.
            if (!_sessions.TryGetValue(response.SessionId, out var session))
                return;

            session.TryWrite(response);
            if (response.Final)
            {
                // Completing ends the reader's loop in RunCommand; removing the entry drops any
                // later response carrying this id.
                session.TryComplete();
                _sessions.Remove(response.SessionId);
            }
        }

        private static void Disconnected(ChannelWriter<CommandResponse> session)
        {
            session.TryWrite(new ErroredCommandResponse("The command host closed this client's connection."));
            session.TryComplete();
        }

        protected override void PreStart()
        {
            // The controller the listener starts answers with ClientOpen, which moves this actor
            // into Connected.
            _cmdListener.Tell(new PbmClientProtocol.LaunchClient(Self));
        }
    }
}
