using System;
using Akka.Actor;

namespace Petabridge.Cmd.Host.Default.Actor
{
    internal static class ActorCmdMsgs
    {

        /// <summary>
        /// Used to fire-off an actor tracing operation.
        /// </summary>
        public class StartTrace : INoSerializationVerificationNeeded
        {
            /// <summary>
            /// A negative depth becomes the tracer's default depth of 2 once it reaches the tracer
            /// constructor.
            /// </summary>
            public StartTrace(string startingActorPath, int depth, TimeSpan minTraversalTime, bool includeSystemActors)
            {
                StartingActorPath = startingActorPath;
                Depth = depth;
                MinTraversalTime = minTraversalTime;
                IncludeSystemActors = includeSystemActors;
            }

            public string StartingActorPath { get; }
            public int Depth { get; }
            public TimeSpan MinTraversalTime { get; }
            /// <summary>
            /// When true, tracing starts at the lookup root rather than the user guardian.
            /// </summary>
            public bool IncludeSystemActors { get; }
        }

        /// <summary>
        /// Used to request tracing for a single actor.
        /// </summary>
        public sealed class PingActor : INoSerializationVerificationNeeded
        {
            public PingActor(string actorPath, TimeSpan timeout)
            {
                ActorPath = actorPath;
                Timeout = timeout;
            }

            public string ActorPath { get; }
            /// <summary>
            /// How long to wait for the actor at ActorPath to answer.
            /// </summary>
            public TimeSpan Timeout { get; }
        }

        /// <summary>
        /// Used to stop actors.
        /// </summary>
        /// <remarks>
        /// Very large security risk. Intended only for testing purposes.
        /// </remarks>
        public sealed class StopActor : INoSerializationVerificationNeeded
        {
            public StopActor(string actorPath, TimeSpan timeout)
            {
                ActorPath = actorPath;
                Timeout = timeout;
            }

            public string ActorPath { get; }
            /// <summary>
            /// Time allowed for the stop request to be carried out.
            /// </summary>
            public TimeSpan Timeout { get; }
        }
    }
}
