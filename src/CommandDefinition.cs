namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Describes one command of a <see cref="CommandPalette"/> and the arguments it takes.
    /// </summary>
    public sealed class CommandDefinition
    {
        internal CommandDefinition(string name, string description, IReadOnlyList<CommandArgument> arguments)
        {
            Name = name;
            Description = description;
            Arguments = arguments;
            ArgumentsByName = arguments.ToDictionary(a => a.Name);
        }

        public string Name { get; }

        public string Description { get; }

        public IReadOnlyList<CommandArgument> Arguments { get; }

        public IReadOnlyDictionary<string, CommandArgument> ArgumentsByName { get; }

        /// <summary>
        /// Groups the values of <paramref name="command"/> by the name of the argument whose switch
        /// they were given under.
        /// </summary>
        public ParsedArguments ExtractArgs(Command command)
        {
            var values = from given in command.Arguments
                from argument in Arguments
                where argument.Switch.Contains(given.Item1)
                select (argument.Name, given.Item2);
            return new ParsedArguments(values.ToLookup(v => v.Name, v => v.Item2));
        }
    }

    /// <summary>
    /// Describes one argument of a <see cref="CommandDefinition"/>. Default values are only shown
    /// to clients; the handlers apply their own defaults.
    /// </summary>
    public sealed class CommandArgument
    {
        internal CommandArgument(string name, string description, IReadOnlyList<string> switches, bool isMandatory,
            bool allowMultiple, bool isFlag, IReadOnlyList<string> defaultValues)
        {
            Name = name;
            Description = description;
            Switch = switches;
            IsMandatory = isMandatory;
            AllowMultiple = allowMultiple;
            IsFlag = isFlag;
            DefaultValues = defaultValues;
        }

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Every switch that gives this argument, e.g. <c>-l</c> and <c>-L</c>.
        /// </summary>
        public IReadOnlyList<string> Switch { get; }

        public bool IsMandatory { get; }

        public bool AllowMultiple { get; }

        /// <summary>
        /// A flag is given by its switch alone, with no value.
        /// </summary>
        public bool IsFlag { get; }

        public IReadOnlyList<string> DefaultValues { get; }
    }

    /// <summary>
    /// The values of a <see cref="Command"/>, by argument name.
    /// </summary>
    public sealed class ParsedArguments
    {
        private readonly ILookup<string, string> _values;

        internal ParsedArguments(ILookup<string, string> values)
        {
            _values = values;
        }

        /// <summary>
        /// The values given under any switch of the named argument, in the order given.
        /// </summary>
        public IEnumerable<string> ArgumentValues(string argumentName)
        {
            return _values[argumentName];
        }
    }

    /// <summary>
    /// Builds a <see cref="CommandDefinition"/>.
    /// </summary>
    public sealed class CommandDefinitionBuilder
    {
        private readonly List<CommandArgument> _arguments = new List<CommandArgument>();
        private string _name;
        private string _description;

        public CommandDefinitionBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        public CommandDefinitionBuilder WithDescription(string description)
        {
            _description = description;
            return this;
        }

        public CommandDefinitionBuilder WithArgument(Action<CommandArgumentBuilder> configure)
        {
            var builder = new CommandArgumentBuilder();
            configure(builder);
            _arguments.Add(builder.Build());
            return this;
        }

        public CommandDefinition Build()
        {
            return new CommandDefinition(_name, _description, _arguments.ToList());
        }
    }

    /// <summary>
    /// Builds a <see cref="CommandArgument"/> inside <see cref="CommandDefinitionBuilder.WithArgument"/>.
    /// </summary>
    public sealed class CommandArgumentBuilder
    {
        private readonly List<string> _switches = new List<string>();
        private readonly List<string> _defaultValues = new List<string>();
        private string _name;
        private string _description;
        private bool _isMandatory;
        private bool _allowMultiple;
        private bool _isFlag;

        public CommandArgumentBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        public CommandArgumentBuilder WithDescription(string description)
        {
            _description = description;
            return this;
        }

        public CommandArgumentBuilder WithSwitch(string argumentSwitch)
        {
            _switches.Add(argumentSwitch);
            return this;
        }

        public CommandArgumentBuilder IsMandatory(bool isMandatory)
        {
            _isMandatory = isMandatory;
            return this;
        }

        public CommandArgumentBuilder AllowMultiple(bool allowMultiple)
        {
            _allowMultiple = allowMultiple;
            return this;
        }

        public CommandArgumentBuilder TreatAsFlag(bool isFlag)
        {
            _isFlag = isFlag;
            return this;
        }

        public CommandArgumentBuilder WithDefaultValue(string defaultValue)
        {
            _defaultValues.Add(defaultValue);
            return this;
        }

        public CommandArgumentBuilder WithDefaultValues(params string[] defaultValues)
        {
            _defaultValues.AddRange(defaultValues);
            return this;
        }

        internal CommandArgument Build()
        {
            return new CommandArgument(_name, _description, _switches.ToList(), _isMandatory, _allowMultiple, _isFlag,
                _defaultValues.ToList());
        }
    }
}
