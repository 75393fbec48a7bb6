/*
 * Declares the argument schemas for the four actor commands (hierarchy, system, ping and stop) and
 * groups them into one palette. ActorCommandRouter reads these definitions back at run time. It
 * uses them to register one handler per command name and to look up each argument's switches, so
 * renaming an argument or switch here changes what the router finds.
 */
namespace Petabridge.Cmd.Host.Default.Actor
{
    internal static class ActorCmd
    {
        /// <summary>
        /// Every trace argument is optional, so the command can run with no switches. The router
        /// still checks depth and per-layer time before any tracing begins.
        /// </summary>
        public static readonly CommandDefinition TraceHierarchyDef = new CommandDefinitionBuilder()
            .WithName("hierarchy")
            .WithDescription(
                "Prints the actor hierarchy from a given starting position all the way down to a specified level of depth." +
                                "Warning: output can be quite large for large actor hierarchies.")
            .WithArgument(builder =>
            {
                // When this is left blank, the router passes a null start and the request handler
                // falls back to the default root. A value that is not a full actor path is treated
                // as relative to the user root.
                builder.WithName("start")
                    .WithSwitch("-s")
                    .WithSwitch("-S")
                    .AllowMultiple(false)
                    .IsMandatory(false)
                    .WithDescription(
                        "The starting actor path to use in the query; everything in the trace will traverse the actor hierarchy from this point onward." +
                        "Defaults to akka://{ActorSystem}/user/ if left blank. Can also be a remote ActorPath if Akka.Remote is used.");
            }).WithArgument(builder =>
            {
                // The value must parse as an integer above zero. For example, 0 or "fast" is
                // answered with an error rather than used.
                builder.WithName("timeout-per-layer")
                    .WithSwitch("-t")
                    .WithSwitch("-T")
                    .AllowMultiple(false)
                    .IsMandatory(false)
                    .WithDescription(
                        "The time in milliseconds given to collect actor's responses to `ActorIdentity` message on each layer of the hierarchy. Defaults to `40`.")
                    .WithDefaultValue("40");
            }).WithArgument(builder =>
            {
                // Zero is accepted and negative values are rejected. When no value arrives, the
                // router falls back to its own constant of 2, which matches this default.
                builder.WithName("depth")
                    .WithSwitch("-d")
                    .WithSwitch("-D")
                    .AllowMultiple(false)
                    .IsMandatory(false)
                    .WithDescription(
                        "The depth in the actor hierarchy to query. A depth of 1 means that only children of the starting actor are queried. Depth of 2 means that grandchildren are queried. And so forth. Defaults to `2`.")
                    .WithDefaultValue("2");
            }).WithArgument(builder =>
            {
                // As a flag it carries no value. The router checks only whether one of these
                // switches is present and passes the negation on as include-system-actors.
                builder.WithName("exclude-system-actors")
                    .WithSwitch("-e")
                    .WithSwitch("-E")
                    .AllowMultiple(false)
                    .IsMandatory(false)
                    .TreatAsFlag(true)
                    .WithDescription("Exclude /system actors from this query.");
            }).Build();

        /// <summary>
        /// Takes no arguments; the router answers with the actor system's default address.
        /// </summary>
        public static readonly CommandDefinition GetActorSystemDef = new CommandDefinitionBuilder()
            .WithName("system")
            .WithDescription("Gets the full name and address of the currently connected ActorSystem")
            .Build();

        /// <summary>
        /// The path is mandatory and may be local or remote, because the ping resolves it through
        /// an actor selection.
        /// </summary>
        public static readonly CommandDefinition PingActorDef = new CommandDefinitionBuilder()
            .WithName("ping")
            .WithDescription("Pings a local or remote actor using the given path.").WithArgument(builder =>
            {
                builder.WithName("path")
                    .WithSwitch("-p")
                    .WithSwitch("-P")
                    .AllowMultiple(false)
                    .IsMandatory(true)
                    .WithDescription(
                        "The ActorPath, i.e. `/user/foo`, to query. Can also be a remote ActorPath such as `akka.tcp://MySys@localhost:12030/user/foo`.");
            }).WithArgument(builder =>
            {
                // A non-numeric value is answered with an error response.
                builder.WithName("timeout")
                    .WithSwitch("-t")
                    .WithSwitch("-T")
                    .IsMandatory(false)
                    .AllowMultiple(false)
                    .WithDescription("The timeout for the ping query in milliseconds. Defaults to 100ms.")
                    .WithDefaultValue("100");
            }).Build();

        /// <summary>
        /// Termination first resolves the path and then stops the actor, each step bounded by this
        /// one timeout, so a full run can wait up to about twice the value.
        /// </summary>
        public static readonly CommandDefinition StopActorDef = new CommandDefinitionBuilder()
            .WithName("stop")
            .WithDescription(
                "Kills a local or remote actor using the given path. This will kill an actor using a PoisonPill by default.").WithArgument(
                builder =>
                {
                    builder.WithName("path")
                        .WithSwitch("-p")
                        .WithSwitch("-P")
                        .AllowMultiple(false)
                        .IsMandatory(true)
                        .WithDescription(
                            "The ActorPath, i.e. `/user/foo` to terminate. Can also be a remote ActorPath such as `akka.tcp://MySys@localhost:12030/user/foo`.");
                }).WithArgument(builder =>
            {
                builder.WithName("timeout")
                    .WithSwitch("-t")
                    .WithSwitch("-T")
                    .IsMandatory(false)
                    .AllowMultiple(false)
                    .WithDescription("The time to wait for the actor to terminate. Defaults to 2000ms.")
                    .WithDefaultValue("2000");
            }).Build();

        /// <summary>
        /// Bundles the definitions under the name actor. The palette handler and the router are
        /// both built from this same instance.
        /// </summary>
        public static readonly CommandPalette ActorCommands =
            new CommandPalette("actor", new[] { TraceHierarchyDef, GetActorSystemDef, PingActorDef, StopActorDef });
    }
}
