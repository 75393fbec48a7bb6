/*
 * Runs the actor commands. ActorCommandRouter validates each command's arguments, then hands the
 * work to a child actor that replies straight to the client, because Forward keeps the original
 * sender. Each hierarchy trace gets a fresh ActorCommandRequestHandler, which starts an
 * ActorTracer child, switches from waiting to tracing, sends one response per actor path and stops
 * itself. Ping and stop both go to one lazily created ActorPingRequestHandler, which resolves the
 * path through an actor selection.
 */
using System;
using System.Linq;
using Akka.Actor;
using Akka.Util.Internal;

namespace Petabridge.Cmd.Host.Default.Actor
{
    internal sealed class ActorCommandPaletteHandler : CommandPaletteHandler
    {
        public ActorCommandPaletteHandler() : base(ActorCmd.ActorCommands)
        {
        }

        public override Props HandlerProps => Props.Create(() => new ActorCommandRouter());
    }

    /// <summary>
    /// Serves exactly one trace. After the first StartTrace it switches to Tracing, so a second
    /// StartTrace is no longer handled. It stops itself once the trace completes or comes back
    /// empty.
    /// </summary>
    internal sealed class ActorCommandRequestHandler : ReceiveActor
    {
        public const string PrefixPart = "/";

        private IActorRef _clientActor;

        public ActorCommandRequestHandler()
        {
            WaitingForCommand();
        }

        public void WaitingForCommand()
        {
            Receive<ActorCmdMsgs.StartTrace>(start =>
            {
                // The router forwards StartTrace, so Sender here is the client. It is saved
                // because later messages come from the tracer, not the client.
                _clientActor = Sender;
                var startingPath = start.StartingActorPath;
                
                // need to build an actor path out of this
                ActorPath path = null;
                if (string.IsNullOrEmpty(startingPath))
                {
                    // With no start given, the include-system-actors choice decides the root. A
                    // relative start below always uses the non-system root.
                    path = ActorTracer.DefaultRootActorPath(Context.System, start.IncludeSystemActors);
                }
                else if (!ActorPath.TryParse(startingPath, out path))
                {
                    // A string that is not a full actor path is taken as relative. For example,
                    // "/user/foo" becomes "user/foo", then "foo", and is appended to the default
                    // root path.
                    startingPath = startingPath.TrimStart('/');
                    // Only a whole first element "user" is removed, so "users" maps to .../user/users.
                    if (startingPath == "user" || startingPath.StartsWith("user/"))
                        startingPath = startingPath.Remove(0, 4).TrimStart('/');
                    
                    path = ActorTracer.DefaultRootActorPath(Context.System, false) / startingPath;
                }
                
                // The tracer is a child, so it stops when this handler stops. Sending RootTrace
                // starts the walk, and its result arrives as CompletedTrace or EmptyTrace.
                Context.ActorOf(
                        Props.Create(() =>
                            new ActorTracer(null, path, start.Depth, Self, false, start.MinTraversalTime, 0)))
                    .Tell(ActorTracer.RootTrace.Instance);

                Become(Tracing);
            });
        }

        public void Tracing()
        {
            Receive<ActorTracer.CompletedTrace>(completed =>
            {
                // Lines reach the client in depth-first order before CommandResponse.Empty is
                // sent. Stopping Self afterwards also stops the tracer child.
                CollectTrace(_clientActor, "/", completed.Root);
                _clientActor.Tell(CommandResponse.Empty);
                Context.Stop(Self);
            });

            Receive<ActorTracer.EmptyTrace>(empty =>
            {
                _clientActor.Tell(new ErroredCommandResponse($"Actor did not exist at provided path [{empty.Root.Path}], therefore we were not able to complete trace."));
                Context.Stop(Self);
            });
        }

        /// <summary>
        /// Each node emits the prefix plus its name, then recurses with that text and a slash as
        /// the new prefix, visiting children sorted by name. For example, with a root user whose
        /// children are a and b, and where a has child x, the lines are /user, /user/a, /user/a/x,
        /// /user/b.
        /// </summary>
        private static void CollectTrace(IActorRef recipient, string prefix, ActorGraphNode graph)
        {
            recipient.Tell(new CommandResponse(prefix + graph.Name, false));
            foreach (var child in graph.Children.OrderBy(x => x.Key))
            {
                CollectTrace(recipient, prefix + graph.Name + "/", child.Value);
            }
        }
    }

    /// <summary>
    /// Handles every actor command. Its only state is a counter for naming trace handlers and the
    /// shared ping handler.
    /// </summary>
    internal sealed class ActorCommandRouter : CommandHandlerActor
    {
        public const string DefaultDepth = "2";
        public const string DefaultMinTraversalTimeMs = "40";

        /// <summary>
        /// Appended to each trace handler's name so that concurrent traces get distinct child
        /// names: handler-0, handler-1, and so on.
        /// </summary>
        private int _traceCounter = 0;

        private IActorRef _pingHandler;

        /// <summary>
        /// Created on first use and then reused, because a second child with the fixed name
        /// actor-pings would clash. Ping and stop both use it.
        /// </summary>
        private IActorRef PingHandler => _pingHandler ??
                                         (_pingHandler = Context.ActorOf(
                                             Props.Create(() =>
                                                 new ActorPingRequestHandler()), "actor-pings"));

        public ActorCommandRouter() : base(ActorCmd.ActorCommands)
        {
            Process(ActorCmd.TraceHierarchyDef.Name, command =>
            {
                // Each lookup matches an argument whose switch is one of the definition's switches
                // for that name. An absent start stays null, while absent depth and time fall back
                // to the constants above.
                var startingActorPath = command.Arguments.SingleOrDefault(x => ActorCmd.TraceHierarchyDef.ArgumentsByName["start"].Switch.Contains(x.Item1))?.Item2;
                var depth = command.Arguments.SingleOrDefault(x => ActorCmd.TraceHierarchyDef.ArgumentsByName["depth"].Switch.Contains(x.Item1))?.Item2 ?? ActorCommandRouter.DefaultDepth;
                var minLevelTime = command.Arguments.SingleOrDefault(x => ActorCmd.TraceHierarchyDef.ArgumentsByName["timeout-per-layer"].Switch.Contains(x.Item1))?.Item2 ?? ActorCommandRouter.DefaultMinTraversalTimeMs;

                var desiredDepth = 2;
                // For example, "abc" fails to parse, and "-1" parses but is rejected below. Either
                // way an error goes to the sender and no trace starts.
                if (!int.TryParse(depth, out desiredDepth))
                {
                    Sender.Tell(new ErroredCommandResponse($"Couldn't parse `depth` value: [{depth}]. Must be a positive integer >= 0."));
                    return;
                }

                if (desiredDepth < 0)
                {
                    Sender.Tell(new ErroredCommandResponse($"Invalid `depth` value: [{desiredDepth}]. Must be a positive integer >= 0."));
                    return;
                }

                var traversalTimeMs = 0;
                if (!int.TryParse(minLevelTime, out traversalTimeMs))
                {
                    Sender.Tell(new ErroredCommandResponse($"Couldn't parse `timeout-per-layer` value: [{minLevelTime}]. Must be a positive integer > 0."));
                    return;
                }

                if (traversalTimeMs <= 0)
                {
                    Sender.Tell(new ErroredCommandResponse($"Invalid `timeout-per-layer` value: [{traversalTimeMs}]. Must be a positive integer > 0."));
                    return;
                }

                var excludeSystemActors =
                    command.Arguments.Any(x =>
                        ActorCmd.TraceHierarchyDef.ArgumentsByName["exclude-system-actors"].Switch.Contains(x.Item1));

                // Forward keeps the client as sender, which the handler records as its reply
                // target. The exclude flag is inverted into include-system-actors.
                Context.ActorOf(
                    Props.Create(() => new ActorCommandRequestHandler()), "handler-" + (_traceCounter++)).Forward(new ActorCmdMsgs.StartTrace(startingActorPath, desiredDepth, TimeSpan.FromMilliseconds(traversalTimeMs), !excludeSystemActors));
            });

            Process(ActorCmd.GetActorSystemDef.Name, command =>
            {
                // The provider's default address names the system and, where remoting is used, its
                // host and port.
                var systemAddress = Context.System.AsInstanceOf<ExtendedActorSystem>().Provider.DefaultAddress;
                Sender.Tell(new CommandResponse(systemAddress.ToString()));
            });

            Process(ActorCmd.PingActorDef.Name, (command, arguments) =>
            {
                var path = arguments.ArgumentValues("path").Single();
                // When parsing fails the error reply has already been sent, so the handler just
                // returns.
                if (!TryGetTimeout(arguments, 100, out var timeout))
                    return;

                var msg = new ActorCmdMsgs.PingActor(path, timeout);
                PingHandler.Forward(msg);
            });

            Process(ActorCmd.StopActorDef.Name, (command, arguments) =>
            {
                var path = arguments.ArgumentValues("path").Single();
                if (!TryGetTimeout(arguments, 2000, out var timeout))
                    return;

                var msg = new ActorCmdMsgs.StopActor(path, timeout);
                PingHandler.Forward(msg);
            });
        }

        /// <summary>
        /// Reads the `timeout` argument in milliseconds; a value that does not parse is answered
        /// with an error, as `actor hierarchy` does for its numbers.
        /// </summary>
        private bool TryGetTimeout(ParsedArguments arguments, int defaultMs, out TimeSpan timeout)
        {
            // An absent timeout gives null, so the default is formatted and parsed instead. For
            // example, "abc" fails, ms stays 0 and an error is sent, while no value with default
            // 100 yields 100 ms.
            var value = arguments.ArgumentValues("timeout").FirstOrDefault();
            var parsed = int.TryParse(value ?? defaultMs.ToString(), out var ms);
            timeout = TimeSpan.FromMilliseconds(ms);
            if (!parsed)
                Sender.Tell(new ErroredCommandResponse($"Couldn't parse `timeout` value: [{value}]. Must be an integer number of milliseconds."));
            return parsed;
        }
    }

    /// <summary>
    /// Pings a path
    /// </summary>
    internal sealed class ActorPingRequestHandler : ReceiveActor
    {
        /// <summary>
        /// ReceiveAsync holds further messages until the current ping or stop completes, so
        /// requests are handled one at a time.
        /// </summary>
        public ActorPingRequestHandler()
        {
            ReceiveAsync<ActorCmdMsgs.PingActor>(async p =>
            {
                try
                {
                    var remotePath = Context.System.ActorSelection(p.ActorPath);
                    var start = DateTime.UtcNow;
                    // Identify makes any live actor answer with its reference, and elapsed covers
                    // the whole round trip.
                    var identity = await remotePath.Ask<ActorIdentity>(new Identify(null), p.Timeout);
                    var elapsed = DateTime.UtcNow - start;

                    // A reply with no subject means nothing lives at that path, and it is reported
                    // the same way as a timeout.
                    if (identity.Subject == null)
                    {
                        NotFound(p);
                        return;
                    }

                    Sender.Tell(new CommandResponse(
                        $"Pinged actor at [{p.ActorPath}] - RESPONSE within [{elapsed}]"));
                }
                catch (AskTimeoutException tex)
                {
                    NotFound(p);
                }
                catch (Exception ex)
                {
                    Sender.Tell(new ErroredCommandResponse("Could not complete actor ping due to [" + ex.Message + "]"));
                }
            });

            ReceiveAsync<ActorCmdMsgs.StopActor>(async p =>
            {
                try
                {
                    var remotePath = Context.System.ActorSelection(p.ActorPath);
                    // ResolveOne and GracefulStop each get the full timeout, so the total wait can
                    // reach about twice the value.
                    var resolved = await remotePath.ResolveOne(p.Timeout);

                    if(await resolved.GracefulStop(p.Timeout))
                        Sender.Tell(new CommandResponse(
                            $"Successfully terminated [{p.ActorPath}] within [{p.Timeout}]"));
                    else
                        Sender.Tell(new ErroredCommandResponse(
                            $"Failed to terminate [{p.ActorPath}] within [{p.Timeout}]"));
                }
                catch (ActorNotFoundException nfe)
                {
                    // A missing actor is answered as a normal response rather than an error,
                    // because nothing is left to stop.
                    Sender.Tell(new CommandResponse(
                        $"No actor found at [{p.ActorPath}] - no termination required"));
                }
                catch (Exception ex)
                {
                    Sender.Tell(new ErroredCommandResponse("Could not complete actor termination due to [" + ex.Message + "]"));
                }
            });
        }

        private void NotFound(ActorCmdMsgs.PingActor p)
        {
            Sender.Tell(new CommandResponse(
                "Pinged actor at [" + p.ActorPath + "] - NO RESPONSE"));
        }
    }
}
