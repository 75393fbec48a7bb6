using Akka.Actor;
using Akka.Hosting;
using Petabridge.Cmd.Host;

// ReSharper disable once CheckNamespace
namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Extensions for hosting Petabridge.Cmd inside a <see cref="Akka.Hosting"/> configuration
    /// </summary>
    public static class PetabridgeCmdHostingExtensions
    {
        /// <summary>
        /// Enable and start the Petabridge.Cmd server with an optional <param name="hostConfiguration"></param> function. <param name="hostConfiguration"></param> is used to register command handlers.
        /// </summary>
        /// <param name="builder">The builder instance being extended.</param>
        /// <param name="hostConfiguration">Used to setup the Petabridge.Cmd server and register any command handlers needed.</param>
        /// <remarks>Key settings are read from HOCON via Hosting extension so no need to pass in options at startup. Environment variables still take precedence over HOCON.</remarks>
        /// <returns>The same <see cref="AkkaConfigurationBuilder"/> instance originally passed in.</returns>
        public static AkkaConfigurationBuilder AddPetabridgeCmd(this AkkaConfigurationBuilder builder, Action<PetabridgeCmd>? hostConfiguration)
        {
            // The startup hook runs once the actor system exists, so the extension is resolved
            // against the live system rather than at configuration time.
            return builder.AddStartup((system, _) =>
            {
                var pbm = PetabridgeCmd.Get(system);
                // Handlers must be registered before Start so the server starts with them in
                // place; a null callback just starts the server with no extra handlers.
                hostConfiguration?.Invoke(pbm);
                pbm.Start();
            });
        }

        /// <summary>
        /// Enable and start the Petabridge.Cmd server with an optional <param name="hostConfiguration"></param> function. <param name="hostConfiguration"></param> is used to register command handlers.
        /// </summary>
        /// <param name="builder">The builder instance being extended.</param>
        /// <param name="options">Used to overload HOCON settings in Akka.NET Hosting.</param>
        /// <param name="hostConfiguration">Used to setup the Petabridge.Cmd server and register any command handlers needed.</param>
        /// <remarks>Environment variables still take precedence over settings in <see cref="options"/>.</remarks>
        /// <returns>The same <see cref="AkkaConfigurationBuilder"/> instance originally passed in.</returns>
        public static AkkaConfigurationBuilder AddPetabridgeCmd(this AkkaConfigurationBuilder builder,
            PetabridgeCmdOptions? options, Action<PetabridgeCmd>? hostConfiguration)
        {
            // A null options object leaves all HOCON settings untouched and only starts the
            // server.
            if (options != null)
            {
                if (!string.IsNullOrEmpty(options.Host))
                {
                    // Prepended HOCON takes precedence over existing settings, so these values
                    // override them and the defaults read later by PetabridgeCmdSettings.
                    builder.AddHocon("petabridge.cmd.host=" + options.Host, HoconAddMode.Prepend);
                }

                // A null port means the configured or default port is kept; only an explicit value
                // is written.
                if (options.Port != null)
                {
                    builder.AddHocon($"petabridge.cmd.port={options.Port}", HoconAddMode.Prepend);
                }
            }

            // Delegates to the overload that registers the startup hook, so both entry points
            // share one start path.
            return builder.AddPetabridgeCmd(hostConfiguration);
        }
    }
}
