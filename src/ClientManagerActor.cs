/*
 * Keeps a registry of connected clients keyed by their connection actor. ClientConnected adds an
 * entry and watches that connection so that when it stops, a ClientClosed message removes the
 * entry. The remaining messages read the registry: a raw list of ClientInfo, text lines for
 * display, or a PoisonPill to every connection. The dictionary is touched only inside this actor's
 * handlers, one message at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Akka.Actor;
using Akka.Event;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Responsible for tracking connected clients.
    /// </summary>
    internal sealed class ClientManagerActor : ReceiveActor
    {
        #region Message types

        public interface IClientManagementProtocol
        {

        }

        public sealed class ClientInfo : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            public ClientInfo(IActorRef connection, EndPoint endpoint = null, bool isLocal = false)
            {
                Connection = connection;
                Endpoint = endpoint;
                IsLocal = isLocal;
            }

            public IActorRef Connection { get; }

            public EndPoint Endpoint { get; }

            public bool IsLocal { get; }
        }

        public sealed class ClientClosed : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            public ClientClosed(IActorRef connection)
            {
                Connection = connection;
            }

            public IActorRef Connection { get; }
        }

        public sealed class DropAllClients : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            private DropAllClients() { }

            public static readonly DropAllClients Instance = new DropAllClients();
        }

        public sealed class GetClients : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            private GetClients() { }

            public static readonly GetClients Instance = new GetClients();
        }

        public sealed class GetClientsNonText : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            private GetClientsNonText() { }

            public static readonly GetClientsNonText Instance = new GetClientsNonText();
        }

        // Triggers a ClientClosed event
        public sealed class ClientConnected : IClientManagementProtocol, INoSerializationVerificationNeeded
        {
            public ClientConnected(ClientInfo client)
            {
                Client = client;
            }

            public ClientInfo Client { get; }
        }
        #endregion

        private readonly ILoggingAdapter _log = Logging.GetLogger(Context);

        private readonly Dictionary<IActorRef, ClientInfo> _connectedClients = new Dictionary<IActorRef, ClientInfo>();

        public ClientManagerActor()
        {
            Receive<ClientConnected>(connected =>
            {
                // Dictionary.Add throws ArgumentException if the same connection is announced
                // twice.
                _connectedClients.Add(connected.Client.Connection, connected.Client);
                // WatchWith delivers this ClientClosed instead of Terminated once the connection
                // actor stops, which is what removes the entry.
                Context.WatchWith(connected.Client.Connection, new ClientClosed(connected.Client.Connection));
            });

            Receive<ClientClosed>(closed =>
            {
                // Removing an unknown key is a no-op, so a repeated ClientClosed does no harm.
                _connectedClients.Remove(closed.Connection);
            });

            Receive<GetClientsNonText>(g =>
            {
                // Sends a copied list as one message, so later changes to the registry do not
                // alter the reply.
                Sender.Tell(_connectedClients.Select(x => x.Value).ToList());
            });

            Receive<GetClients>(g =>
            {
                var clientInfo = _connectedClients.Select(x =>
                {
                    var endpoint = x.Value.Endpoint?.ToString() ?? "Unknown";
                    var locality = x.Value.IsLocal ? "Local" : "Remote";
                    return $"{x.Key.Path.Name} | {endpoint} | {locality}";
                });

                var count = 0;
                foreach (var s in clientInfo)
                {
                    // Each client line is sent with false and the summary with true; with no
                    // clients the only reply is Total: 0.
                    Sender.Tell(new CommandResponse(s, false));
                    count++;
                }

                // as a final summary, print the client count
                Sender.Tell(new CommandResponse("Total: " + count, true));
            });

            Receive<DropAllClients>(_ =>
            {
                _log.Warning("Client has requested that we abort all Petabridgte.Cmd clients. Aborting...");
                int count = 0;
                foreach (var client in _connectedClients)
                {
                    // Entries are not removed here; each one leaves through ClientClosed once its
                    // connection stops. The count is the number of entries at this moment.
                    client.Key.Tell(PoisonPill.Instance);
                    count++;
                }

                Sender.Tell(new CommandResponse($"{count} Petabridge.Cmd clients aborted by user request", true));
            });
        }
    }
}
