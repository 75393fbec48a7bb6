namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// A command as a client gives it: the palette's module name, the command's name and its
    /// arguments as (switch, value) pairs, in the order given.
    /// </summary>
    public class Command
    {
        public Command(string module, string name, IReadOnlyList<Tuple<string, string>> arguments)
        {
            Module = module;
            Name = name;
            Arguments = arguments;
        }

        public string Module { get; }

        public string Name { get; }

        /// <summary>
        /// Item1 is the switch, Item2 its value (null for a flag).
        /// </summary>
        public IReadOnlyList<Tuple<string, string>> Arguments { get; }

        public override string ToString()
        {
            return string.Join(" ", new[] { Module, Name }.Concat(Arguments.Select(a => $"{a.Item1} {a.Item2}".TrimEnd())));
        }
    }

    /// <summary>
    /// A <see cref="Command"/> run in a client's session; every response to it carries the same
    /// session id.
    /// </summary>
    public sealed class InvokeCommand : Command
    {
        public InvokeCommand(Command command, long sessionId)
            : base(command.Module, command.Name, command.Arguments)
        {
            Command = command;
            SessionId = sessionId;
        }

        public Command Command { get; }

        public long SessionId { get; }
    }
}
