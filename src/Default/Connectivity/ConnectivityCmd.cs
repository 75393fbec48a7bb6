/*
 * Declares the four argument-free commands of the "net" palette (uptime, myip, clients and
 * drop-all-clients) and groups them into one palette; this class holds only the definitions, with
 * no handling logic.
 */
using Akka.Actor;
using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Host.Default.Connectivity
{
    internal static class ConnectivityCmd
    {
        public static readonly CommandDefinition UptimeDef = new CommandDefinitionBuilder()
            .WithName("uptime")
            .WithDescription("Gets the uptime of the current host node, as measured by when Petabridge.Cmd.Host started running")
            .Build();

        public static readonly CommandDefinition GetIpAddress = new CommandDefinitionBuilder()
            .WithName("myip")
            .WithDescription("Returns the IP address of the currently connected client.")
            .Build();

        public static readonly CommandDefinition GetClientsDef = new CommandDefinitionBuilder()
            .WithName("clients")
            .WithDescription("Returns the list of currently connected clients.")
            .Build();

        public static readonly CommandDefinition DropAllClientsDef = new CommandDefinitionBuilder()
            .WithName("drop-all-clients")
            .WithDescription("Drops all currently connected clients. Use with caution.")
            .Build();

        /// <summary>
        /// Registers the four definitions under the palette name "net"; a definition left out of
        /// this array is not part of the palette.
        /// </summary>
        public static readonly CommandPalette ConnectivityCommands = new ("net",
            new[] { UptimeDef, GetIpAddress, GetClientsDef, DropAllClientsDef });
    }
}
