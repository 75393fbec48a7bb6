/*
 * Binds the command host's TCP endpoint and creates a command controller for each client. It
 * starts in a binding state that stashes every other message until Tcp.Bound arrives, then
 * unstashes them into the bound state. In that state it creates an AkkaRemoteCmdController for
 * each TCP connection and a local AkkaCmdController for each launch request. It also answers
 * queries for the bound address. Each new controller is reported to the connection manager. A bind
 * failure stops the actor, and stopping asks the TCP listener to unbind.
 */
using System.Net;
using Akka.Actor;
using Akka.Dispatch;
using Akka.Event;
using Akka.IO;
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Common.Client;

namespace Petabridge.Cmd.Host;

/// <summary>
///     Akka.NET Actor responsible for handling all incoming TCP connections.
/// </summary>
internal sealed class AkkaCmdListener : ReceiveActor, IWithUnboundedStash
{
    private readonly IActorRef _connectionManager;
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private readonly IReadOnlyDictionary<string, CommandPaletteHandler> _palettes;
    private readonly PetabridgeCmdSettings _petabridgeCmdConfig;
    /// <summary>
    /// Suffix for local controller names, incremented once per LaunchClient so each local child
    /// gets a distinct name.
    /// </summary>
    private int _localClientCount = 0;
    /// <summary>
    /// Set only on Tcp.Bound; GetInboundEndpoint requests that arrive earlier are stashed, so they
    /// are answered after this is set.
    /// </summary>
    private EndPoint _boundAddress;
    /// <summary>
    /// The sender of Tcp.Bound, which is the TCP listener; PostStop sends it Tcp.Unbind.
    /// </summary>
    private IActorRef _connection;

    public AkkaCmdListener(PetabridgeCmdSettings petabridgeCmdConfig,
        IReadOnlyDictionary<string, CommandPaletteHandler> palettes, IActorRef connectionManager)
    {
        _palettes = palettes;
        _connectionManager = connectionManager;
        _petabridgeCmdConfig = petabridgeCmdConfig;

        // The constructor installs the binding behavior; PreStart sends the actual Bind request.
        Binding();
    }

    /// <summary>
    /// Set by Akka because the class implements IWithUnboundedStash.
    /// </summary>
    public IStash Stash { get; set; }

    private void Binding()
    {
        Receive<Tcp.Bound>(bound =>
        {
            _connection = Sender;
            _boundAddress = bound.LocalAddress;
            _log.Info("petabridge.cmd host bound to [{0}]", bound.LocalAddress);
            BecomeBound();
            return;
        }, null);

        // Only failures of a Bind command match; any other CommandFailed falls through to
        // ReceiveAny and is stashed.
        Receive<Tcp.CommandFailed>(f => f.Cmd is Tcp.Bind, f =>
        {
            var bind = (Tcp.Bind)f.Cmd;
            _log.Error(
                "FATAL. petabridge.cmd host failed to bind to [{0}]. Failure: [{1}]. Shutting down...",
                bind.LocalAddress, f.Cmd.FailureMessage);
            Context.Stop(Self);
        });

        // Registered last so it does not shadow the two handlers above.
        ReceiveAny(_ =>
        {
            // stash incoming messages
            Stash.Stash();
        });
    }

    private void BecomeBound()
    {
        Become(Bound);
        // Unstashing after Become makes the stashed messages run against the bound handlers.
        Stash.UnstashAll();
    }

    private void Bound()
    {
        Receive<Tcp.Connected>(conn =>
        {
            _log.Info("Received petabridge.cmd connection from client [{0}]", conn.RemoteAddress);

            // let's create a new actor for this connection
            var connection = Sender;
            // The child gets the connection actor, which is the sender of Connected, and is named
            // after the escaped remote address and port.
            var commandController = Context.ActorOf(
                Props.Create(() =>
                        new AkkaRemoteCmdController(connection, _palettes, (IPEndPoint)conn.RemoteAddress)),
                Uri.EscapeDataString(conn.RemoteAddress.ToString()));

            // Remote clients are reported with their address and false; local clients are reported
            // with null and true.
            _connectionManager.Tell(new ClientManagerActor.ClientConnected(
                new ClientManagerActor.ClientInfo(commandController, conn.RemoteAddress, false)));
        }, null);

        Receive<PbmClientProtocol.LaunchClient>(l =>
        {
            _log.Info("Receiving request for local petabridge.cmd client [{0}]", l.ClientActor);

            // let's connect to the client directly
            var handlerProps = Props.Create(() => new AkkaCmdController(l.ClientActor, _palettes, true));
            var localCommandController = Context.ActorOf(handlerProps, $"local{_localClientCount++}");
            _connectionManager.Tell(new ClientManagerActor.ClientConnected(
                new ClientManagerActor.ClientInfo(localCommandController, null, true)));
        });

        Receive<GetInboundEndpoint>(_ =>
        {
            _log.Debug("Received request for inbound endpoint. Responding with [{0}]", _boundAddress);
            Sender.Tell(_boundAddress);
        });
    }

    protected override void PreStart()
    {
        if (_petabridgeCmdConfig.Endpoint is DnsEndPoint endpoint)
        {
            _log.Warning("Really not a good idea to use DNS for binding inbound endpoints, but we'll try anyway. " +
                         "Resolving {0}", endpoint.Host);
            try
            {
                // PreStart blocks for at most five seconds waiting on resolution; on timeout no
                // Bind is sent and nothing is logged, so the actor keeps stashing.
                var dnsEntry = System.Net.Dns.GetHostEntryAsync(endpoint.Host);

                if (dnsEntry.Wait(TimeSpan.FromSeconds(5)))
                {
                    // First throws when no IPv4 address exists; that exception, like a failed
                    // lookup, is caught below and no Bind is sent.
                    var ipAddress = dnsEntry.Result.AddressList
                        .First(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    _log.Info("Resolved {0} to {1}, going to attempt to bind to that.", endpoint.Host,
                        ipAddress);
                    Context.System.Tcp().Tell(
                        new Tcp.Bind(Self, new IPEndPoint(ipAddress, _petabridgeCmdConfig.Port))
                    );
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to resolve hostname {0}. Please just use an IP address for your " +
                               "`petabridge.cmd.host` value.", endpoint.Host);
            }
        }
        else
        {
            Context.System.Tcp().Tell(
                new Tcp.Bind(Self, _petabridgeCmdConfig.Endpoint)
            );
        }
    }

    protected override void PostStop()
    {
        try
        {
            _log.Info("Shutting down petabridge.cmd host...");
            var timeout = TimeSpan.FromSeconds(3);
            // Unbind is only attempted after a successful bind; the wait for Tcp.Unbound lasts up
            // to three seconds, and a timeout only logs a warning.
            if (_connection != null &&
                !_connection.Ask<Tcp.Unbound>(Tcp.Unbind.Instance, timeout).Wait(timeout))
                _log.Warning("Failed to shut down petabridge.cmd host after {0}", timeout);
        }
        catch
        {
            // never want to throw
        }
    }

    internal sealed class GetInboundEndpoint : INoSerializationVerificationNeeded
    {
        /// <summary>
        /// The private constructor makes this shared field the only way to obtain the message.
        /// </summary>
        public static GetInboundEndpoint Instance = new();

        private GetInboundEndpoint()
        {
        }
    }
}
