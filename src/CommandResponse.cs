namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// One line of output for a command; the last response to a command is the final one.
    /// </summary>
    public class CommandResponse
    {
        /// <summary>
        /// An empty, final response: ends a command that has nothing more to say.
        /// </summary>
        public static readonly CommandResponse Empty = new CommandResponse(string.Empty);

        public CommandResponse(string msg, bool final = true)
        {
            Msg = msg;
            Final = final;
        }

        public string Msg { get; }

        public bool Final { get; }

        /// <summary>
        /// Set by the session that sends the response, 0 outside a session.
        /// </summary>
        public long SessionId { get; internal set; }

        /// <summary>
        /// One final, errored response that lists every validation error.
        /// </summary>
        public static CommandResponse FromValidationErrors(IEnumerable<string> errors)
        {
            return new ErroredCommandResponse(string.Join(Environment.NewLine, errors));
        }

        public override string ToString()
        {
            return $"{GetType().Name}(SessionId={SessionId}, Final={Final}, Msg={Msg})";
        }
    }

    /// <summary>
    /// A response that reports a failure of the command.
    /// </summary>
    public sealed class ErroredCommandResponse : CommandResponse
    {
        public ErroredCommandResponse(string msg, bool final = true) : base(msg, final)
        {
        }
    }
}
