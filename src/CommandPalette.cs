namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// A module of commands, such as <c>log</c> or <c>net</c>: the first word of a command line.
    /// </summary>
    public sealed class CommandPalette
    {
        public CommandPalette(string moduleName, IEnumerable<CommandDefinition> commands)
        {
            ModuleName = moduleName;
            Commands = commands.ToDictionary(c => c.Name);
        }

        public string ModuleName { get; }

        /// <summary>
        /// Keyed by command name.
        /// </summary>
        public IReadOnlyDictionary<string, CommandDefinition> Commands { get; }
    }
}
