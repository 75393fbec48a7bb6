/*
 * Answers each CreateClient with a new LocalPbmClient built from this actor's context and the
 * command listener, replying to whoever asked.
 */
using Akka.Actor;
using Phobos.Actor.Common;
using Petabridge.Cmd.Common.Client;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Gets around some Akka.NET design limitations with local client sockets.
    /// </summary>
    internal sealed class LocalClientRootActor : ReceiveActor, INeverInstrumented, INeverTrace, INeverMonitor
    {
        public class CreateClient : INoSerializationVerificationNeeded
        {
            private CreateClient() { }

            public static readonly CreateClient Instance = new CreateClient();
        }

        public LocalClientRootActor(IActorRef cmdListener)
        {
            Receive<CreateClient>(c =>
            {
                // A new client is made per request, and all of them share the listener given at
                // construction.
                var client = new LocalPbmClient(Context, cmdListener);
                Sender.Tell(client);
            });
        }
    }
}
