/*
 * Validate looks the command's name up in the palette; an unknown name yields one error listing
 * the known commands and stops there. Otherwise it checks every defined argument against the given
 * pairs whose switch belongs to it, then reports each given switch that no argument claims. Errors
 * are yielded lazily, so callers enumerate them, as FromValidationErrors does; an empty sequence
 * means valid.
 */
using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Validation
{
    /// <summary>
    /// Checks a <see cref="Command"/> against the definitions of a <see cref="CommandPalette"/>.
    /// </summary>
    public sealed class CommandValidator
    {
        private readonly CommandPalette _palette;

        public CommandValidator(CommandPalette palette)
        {
            _palette = palette;
        }

        /// <summary>
        /// One error message for each rule the command breaks; none when it is valid.
        /// </summary>
        public IEnumerable<string> Validate(Command command)
        {
            if (!_palette.Commands.TryGetValue(command.Name, out var definition))
            {
                yield return $"Unknown command [{command.Name}] in module [{_palette.ModuleName}]. " +
                             $"Commands: {string.Join(", ", _palette.Commands.Keys)}";
                yield break;
            }

            foreach (var argument in definition.Arguments)
            {
                // With switches -l and -L, "-l x -L y" gives a count of 2, an error unless
                // AllowMultiple.
                var given = command.Arguments.Where(a => argument.Switch.Contains(a.Item1)).ToList();
                if (argument.IsMandatory && given.Count == 0)
                    yield return $"Missing mandatory argument [{argument.Name}] ({string.Join(", ", argument.Switch)}).";
                if (!argument.AllowMultiple && given.Count > 1)
                    yield return $"Argument [{argument.Name}] may only be given once.";
                // Flags skip this check; a null or empty value fails any other argument.
                if (!argument.IsFlag && given.Any(a => string.IsNullOrEmpty(a.Item2)))
                    yield return $"Argument [{argument.Name}] needs a value.";
            }

            // Each unclaimed pair yields its own error, so a repeated unknown switch is reported
            // once per occurrence.
            foreach (var unknown in command.Arguments.Where(a => !definition.Arguments.Any(d => d.Switch.Contains(a.Item1))))
            {
                yield return $"Unknown switch [{unknown.Item1}] for command [{command.Module} {command.Name}].";
            }
        }
    }
}
