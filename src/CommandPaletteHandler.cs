/*
 * Pairs a CommandPalette with the Props of the actor that serves it; OnRegister is an empty hook
 * subclasses may override.
 */
using Akka.Actor;

namespace Petabridge.Cmd.Host
{
    public abstract class CommandPaletteHandler
    {
        protected CommandPaletteHandler(CommandPalette palette)
        {
            Palette = palette;
        }

        public CommandPalette Palette { get; }

        public abstract Props HandlerProps { get; }

        public virtual void OnRegister(PetabridgeCmd plugin)
        {

        }
    }
}
