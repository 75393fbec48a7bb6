/*
 * Defines the "log" command palette, the messages its commands turn into, and the handler that
 * wires them to actors. LogCommandHandler.OnRegister must run first: it creates one LogMemorizer
 * actor for the system, and HandlerProps then builds a LogCommandRouter around it. The router
 * parses each Request's switches into a LogCmdMsgs message. Peek requests go straight to the
 * memorizer, while write, tail and tail-cancel go to a child TailActor that the router creates in
 * PreStart. Replies are sent with the original Sender preserved, so responses reach whoever issued
 * the command.
 */
using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Host;
using Request = Petabridge.Cmd.Host.Command;
using Response = Petabridge.Cmd.Host.CommandResponse;

namespace Petabridge.Cmd.Host.Default.Logging
{
    internal static class LogCmd
    {
        /// <summary>
        /// The loglevel argument is optional and falls back to debug in DetermineLogLevel; message
        /// is mandatory and is read by HandleWriteLog through its -m/-M switches.
        /// </summary>
        public static readonly CommandDefinition WriteLogDef = new CommandDefinitionBuilder()
            .WithName("write")
            .WithDescription("Writes a log at the specified log level to the Akka.NET host's log file.")
            .WithArgument(a => a
                .IsMandatory(false)
                .WithName("loglevel")
                .WithSwitch("-l")
                .WithSwitch("-L")
                .WithDescription(
                    "The loglevel at which the message will be written. Valid values are `debug`, `info`, `warning`, and `error`. Defaults to `debug` if left blank.")
                .WithDefaultValues("debug", "info", "warning", "error"))
            .WithArgument(a => a
                .IsMandatory(true)
                .WithName("message")
                .WithDescription("The message to be written to the log.")
                .WithSwitch("-m")
                .WithSwitch("-M"))
            .Build();

        /// <summary>
        /// Both arguments are optional. With no count, HandlePeek asks for a single event; with no
        /// loglevel, events of every level from debug up are included.
        /// </summary>
        public static readonly CommandDefinition PeekDef = new CommandDefinitionBuilder()
            .WithName("peek")
            .WithDescription("Peeks at the event log and views up to N past events.")
            .WithArgument(a => a
                .IsMandatory(false)
                .WithName("count")
                .WithSwitch("-N")
                .WithSwitch("-n")
                .WithDefaultValues("5", "10", "30", "50")
                .WithDescription("The maxmimum number of logs to retrieve from the server."))
            .WithArgument(a => a
                .IsMandatory(false)
                .WithName("loglevel")
                .WithSwitch("-l")
                .WithSwitch("-L")
                .WithDescription(
                    "The loglevel at which the message will be written. Valid values are `debug`, `info`, `warning`, and `error`. Defaults to `debug` if left blank.")
                .WithDefaultValues("debug", "info", "warning", "error"))

            .Build();

        /// <summary>
        /// The tail keeps streaming non-final responses until a tail-cancel is sent or the
        /// subscriber terminates.
        /// </summary>
        public static readonly CommandDefinition TailDef = new CommandDefinitionBuilder()
            .WithName("tail")
            .WithDescription(
                "Starts a live tail of the log events produced by the server in real-time as they occur." +
                "Can be stopped with a `cancel` command or Control + C.")
            .WithArgument(builder => builder.IsMandatory(false)
                .WithName("loglevel")
                .WithSwitch("-l")
                .WithSwitch("-L")
                .WithDescription(
                    "The loglevel at which the message will be written. Valid values are `debug`, `info`, `warning`, and `error`. Defaults to `debug` if left blank.")
                .WithDefaultValues("debug", "info", "warning", "error"))
            .Build();

        public static readonly CommandDefinition CancelTailDef = new CommandDefinitionBuilder()
            .WithName("tail-cancel")
            .WithDescription("Cancels a live tail operation. Does nothing else otherwise.")
            .Build();

        /// <summary>
        /// Groups the four definitions under "log"; the router's name checks compare against these
        /// same definitions' names.
        /// </summary>
        public static readonly CommandPalette LogCmds =
            new CommandPalette("log", new[] { WriteLogDef, PeekDef, TailDef, CancelTailDef });
    }

    /// <summary>
    /// Messages exchanged between LogCommandRouter, TailActor and LogMemorizer; none need
    /// serialization checks because they stay inside the local actor system.
    /// </summary>
    internal static class LogCmdMsgs
    {
        /// <summary>
        /// Default failure response
        /// </summary>
        public static readonly Response NoMatchingLogs = new("Unable to find any matching logs.", true);

        /// <summary>
        /// LogMemorizer answers it with the most recently stored event, or NoMatchingLogs when
        /// nothing is stored yet.
        /// </summary>
        public sealed class Peek : INoSerializationVerificationNeeded
        {
            private Peek()
            {
            }

            public static Peek Instance = new Peek();
        }

        public sealed class PeekN : INoSerializationVerificationNeeded
        {
            /// <summary>
            /// Count is not checked here; LogMemorizer answers a count of zero or less with
            /// NoMatchingLogs.
            /// </summary>
            public PeekN(int count, LogLevel logLevel = LogLevel.DebugLevel)
            {
                Count = count;
                LogLevel = logLevel;
            }

            public LogLevel LogLevel { get; }

            public int Count { get; }
        }

        /// <summary>
        /// TailActor keys subscribers by the message's sender, so sending this again from the same
        /// sender only replaces that sender's level.
        /// </summary>
        public sealed class LiveTail : INoSerializationVerificationNeeded
        {
            public LiveTail(LogLevel logLevel)
            {
                LogLevel = logLevel;
            }

            public LogLevel LogLevel { get; }
        }

        /// <summary>
        /// Stateless, so one shared instance serves every cancel.
        /// </summary>
        public sealed class CancelTail : INoSerializationVerificationNeeded
        {
            private CancelTail()
            {
            }

            public static readonly CancelTail Instance = new CancelTail();
        }

        /// <summary>
        /// Msg can be null when the request has no message argument, because HandleWriteLog passes
        /// the SingleOrDefault result through unchanged.
        /// </summary>
        public sealed class WriteLog : INoSerializationVerificationNeeded
        {
            public WriteLog(string msg, LogLevel logLevel)
            {
                Msg = msg;
                LogLevel = logLevel;
            }

            public string Msg { get; }

            public LogLevel LogLevel { get; }
        }
    }

    internal sealed class LogCommandHandler : CommandPaletteHandler
    {
        public LogCommandHandler() : base(LogCmd.LogCmds)
        {
        }

        /// <summary>
        /// Stays null until OnRegister runs; HandlerProps depends on it.
        /// </summary>
        public IActorRef LogMemorizer { get; private set; }

        private Props? _handlerProps;

        /// <summary>
        /// Built once and cached, so every router created from these props shares the same
        /// memorizer. Reading this before OnRegister throws, because the router would otherwise get
        /// a null memorizer.
        /// </summary>
        public override Props HandlerProps
        {
            get
            {
                if (_handlerProps is not null) return _handlerProps;
                if (LogMemorizer is null)
                    throw new InvalidOperationException("Must call OnRegister first.");

                _handlerProps = Props.Create(() => new LogCommandRouter(LogMemorizer));

                return _handlerProps;
            }
        }

        public override void OnRegister(PetabridgeCmd plugin)
        {
            // Creates the memorizer at the top level under a fixed name, with its capacity read
            // from "logging.max-memorized-logs" (default 50). Because the name is fixed, only one
            // memorizer can exist per actor system.
            LogMemorizer = plugin.Sys.ActorOf(Props.Create(() =>
                    new LogMemorizer(plugin.Settings.Config.GetInt("logging.max-memorized-logs",
                        Logging.LogMemorizer.DefaultMaxNumberOfMemorizedLogs))),
                "petabridge.cmd-log-memorizer");
        }
    }

    /// <summary>
    /// Routes requests to the proper handler, depending on what kind of command it is.
    /// </summary>
    internal sealed class LogCommandRouter : CommandHandlerActor
    {
        /// <summary>
        /// Peek requests go here directly, without passing through the tail actor.
        /// </summary>
        private readonly IActorRef _logMemorizer;
        /// <summary>
        /// Assigned in PreStart, which runs before the first message is handled, so the handlers
        /// below always see the child.
        /// </summary>
        private IActorRef _tailActor;

        public LogCommandRouter(IActorRef logMemorizer) : base(LogCmd.LogCmds)
        {
            _logMemorizer = logMemorizer;
            // Each handler is chosen by comparing the request name to a definition's name.
            // Registration order matters, because the name-agnostic catch-all at the end must come
            // last.
            Receive<Request>(c => c.Name.Equals(LogCmd.WriteLogDef.Name),
                command => ExecuteCommand(command, HandleWriteLog));

            Receive<Request>(c => c.Name.Equals(LogCmd.PeekDef.Name), command => ExecuteCommand(command, HandlePeek));

            Receive<Request>(c => c.Name.Equals(LogCmd.TailDef.Name), command => ExecuteCommand(command, HandleTail));

            Receive<Request>(c => c.Name.Equals(LogCmd.CancelTailDef.Name),
                command => ExecuteCommand(command, HandleCancelTail));

            // Any other request is still passed through ExecuteCommand, with a handler that does
            // nothing.
            Receive<Request>(c => ExecuteCommand(c, DoNothing));
        }

        public void HandleCancelTail(Request cmd)
        {
            // Passing Sender makes the tail actor treat the original requester as the subscriber
            // to remove, and reply to it directly.
            _tailActor.Tell(LogCmdMsgs.CancelTail.Instance, Sender);
        }

        public void HandleTail(Request cmd)
        {
            var level = DetermineLogLevel(LogCmd.TailDef, cmd);

            // The requester, not this router, becomes the live subscriber, so streamed events go
            // straight to it.
            _tailActor.Tell(new LogCmdMsgs.LiveTail(level), Sender);
        }

        public void HandlePeek(Request cmd)
        {
            // Matches any of the count argument's switches. SingleOrDefault throws if the request
            // carries the count switch more than once.
            var countArgument = cmd.Arguments.SingleOrDefault(x =>
                LogCmd.PeekDef.ArgumentsByName["count"].Switch.Contains(x.Item1))?.Item2;

            var logLevel = DetermineLogLevel(LogCmd.PeekDef, cmd);

            if (countArgument == null)
            {
                // When no count is given, only the single most recent event at or above the level
                // is returned.
                _logMemorizer.Tell(new LogCmdMsgs.PeekN(1, logLevel), Sender);
                return;
            }

            var count = 0;
            // A value that is not an integer, such as "-n abc", falls back to 50, which is also
            // the default capacity of the memorizer.
            if (!int.TryParse(countArgument, out count)) count = 50; // default to 50

            _logMemorizer.Tell(new LogCmdMsgs.PeekN(count, logLevel), Sender);
        }

        public void HandleWriteLog(Request cmd)
        {
            var msgArgument = cmd.Arguments.SingleOrDefault(x => LogCmd.WriteLogDef.ArgumentsByName["message"].Switch.Contains(x.Item1))?.Item2;
            var logLevel = DetermineLogLevel(LogCmd.WriteLogDef, cmd);
            

            // The tail actor performs the write and replies to the original sender with a final
            // confirmation.
            _tailActor.Tell(new LogCmdMsgs.WriteLog(msgArgument, logLevel), Sender);
        }

        /// <summary>
        /// Shared by write, peek and tail; each of their definitions declares an argument named
        /// "loglevel", so the lookup here works for all three.
        /// </summary>
        private static LogLevel DetermineLogLevel(CommandDefinition def, Request cmd)
        {
            var levelArg = cmd.Arguments.SingleOrDefault(x =>
                def.ArgumentsByName["loglevel"].Switch.Contains(x.Item1))?.Item2;
            var level = LogLevel.DebugLevel;

            if (levelArg != null)
            {
                // Matching ignores case, so "-l WARNING" gives WarningLevel. A value outside the
                // four names (for example "trace") matches no case and leaves the debug default.
                switch (levelArg.ToLowerInvariant())
                {
                    case "debug":
                        break; // level is debug
                    case "info":
                        level = LogLevel.InfoLevel;
                        break;
                    case "warning":
                        level = LogLevel.WarningLevel;
                        break;
                    case "error":
                        level = LogLevel.ErrorLevel;
                        break;
                }
            }

            return level;
        }

        protected override void PreStart()
        {
            // Creating the child here makes its lifetime follow the router's. It is named "tail",
            // so the router has exactly one tail actor.
            _tailActor = Context.ActorOf(Props.Create(() => new TailActor(_logMemorizer)), "tail");
        }
    }
}
