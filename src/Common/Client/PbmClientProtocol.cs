using Akka.Actor;

namespace Petabridge.Cmd.Common.Client
{
    /// <summary>
    /// Messages between a client actor, the host's listener and the controller that serves the
    /// client.
    /// </summary>
    public static class PbmClientProtocol
    {
        /// <summary>
        /// Asks a controller for the list of registered palettes.
        /// </summary>
        public sealed class RequestPalettes : INoSerializationVerificationNeeded
        {
            private RequestPalettes() { }

            public static readonly RequestPalettes Instance = new RequestPalettes();
        }

        /// <summary>
        /// Sent by a controller to its client once it is ready, with itself.
        /// </summary>
        public sealed class ClientOpen : INoSerializationVerificationNeeded
        {
            public ClientOpen(IActorRef controller)
            {
                Controller = controller;
            }

            public IActorRef Controller { get; }
        }

        /// <summary>
        /// Asks the listener for a controller that serves an in-process client actor.
        /// </summary>
        public sealed class LaunchClient : INoSerializationVerificationNeeded
        {
            public LaunchClient(IActorRef clientActor)
            {
                ClientActor = clientActor;
            }

            public IActorRef ClientActor { get; }
        }
    }
}
