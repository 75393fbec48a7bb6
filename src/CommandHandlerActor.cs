/*
 * Base class for actors that serve one CommandPalette. Process registers a Receive filtered by
 * command name, and each match first runs the validator built from the palette. Validation errors
 * go back to Sender and stop the handler from running; otherwise the handler gets the command, and
 * optionally the arguments parsed by the command's definition. A Command that matches no Process
 * registration falls through to Unhandled.
 */
using System;
using System.Linq;
using Akka.Actor;
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Validation;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Actor responsible for interacting with a specific set of <see cref="CommandPalette"/> 
    /// items and acting upon them.
    /// </summary>
    public abstract class CommandHandlerActor : ReceiveActor
    {
        protected readonly CommandPalette Commands;
        protected readonly CommandValidator Validator;

        protected CommandHandlerActor(CommandPalette commands)
        {
            Commands = commands;
            Validator = new CommandValidator(Commands);
        }

        protected static void DoNothing(Command c)
        {
            //noop - do nothing by design.
        }

        protected void ExecuteCommand(Command command, Action<Command> handler)
        {
            // Materialized once so Any and the error response read the same list instead of
            // validating twice.
            var validationErrors = Validator.Validate(command).ToList();
            if (validationErrors.Any())
            {
                // abort
                Sender.Tell(CommandResponse.FromValidationErrors(validationErrors));
                return;
            }

            handler(command);
        }

        protected void ExecuteCommand(Command command, Action<Command, ParsedArguments> handler)
        {
            var validationErrors = Validator.Validate(command).ToList();
            if (validationErrors.Any())
            {
                // abort
                Sender.Tell(CommandResponse.FromValidationErrors(validationErrors));
                return;
            }

            // Looked up only after validation has passed; the indexer throws KeyNotFoundException
            // for a name missing from the palette.
            var definition = Commands.Commands[command.Name];

            handler(command, definition.ExtractArgs(command));
        }

        /// <summary>
        /// A command that no Process handler takes gets the validator's answer instead of silence.
        /// </summary>
        protected override void Unhandled(object message)
        {
            if (message is Command command)
                ExecuteCommand(command, DoNothing);
            else
                base.Unhandled(message);
        }

        protected void Process(string commandName, Action<Command> handler)
        {
            // Akka uses the first matching Receive, so if a name is registered twice only the
            // earlier handler runs.
            Receive<Command>(c => c.Name.Equals(commandName), c =>
            {
                ExecuteCommand(c, handler);
            });
        }

        protected void Process(string commandName, Action<Command, ParsedArguments> handler)
        {
            Receive<Command>(c => c.Name.Equals(commandName), c =>
            {
                ExecuteCommand(c, handler);
            });
        }
    }
}
