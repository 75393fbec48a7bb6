/*
 * Builds the PetabridgeCmd extension for an actor system from the petabridge.cmd config section,
 * filled in by built-in defaults.
 */
using Akka.Actor;
using Akka.Configuration;
using Petabridge.Cmd.Host.Configuration;

namespace Petabridge.Cmd.Host
{
    public sealed class PetabridgeCmdExtension : ExtensionIdProvider<PetabridgeCmd>
    {
        public override PetabridgeCmd CreateExtension(ExtendedActorSystem system)
        {
            // With WithFallback, keys set in the system config win and the defaults supply only
            // what is missing.
            var pbmConfig = system.Settings.Config
                .WithFallback(DefaultPetabridgeCmdConfig.Default()).GetConfig("petabridge.cmd");

            var settings = new PetabridgeCmdSettings(pbmConfig);
            return new PetabridgeCmd(settings, system);
        }
    }
}
