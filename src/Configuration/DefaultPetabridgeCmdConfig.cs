using Akka.Configuration;

namespace Petabridge.Cmd.Host.Configuration
{
    /// <summary>
    /// The built-in <c>petabridge.cmd</c> settings, used where the actor system's config has none.
    /// </summary>
    public static class DefaultPetabridgeCmdConfig
    {
        private const string Hocon = @"
petabridge.cmd {
    host = ""0.0.0.0""
    port = 9110
    log-palettes-on-startup = off
    logging.max-memorized-logs = 50
}";

        public static Config Default()
        {
            return ConfigurationFactory.ParseString(Hocon);
        }
    }
}
