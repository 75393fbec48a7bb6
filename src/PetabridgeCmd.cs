using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Common.Client;
using Petabridge.Cmd.Host.Default.Actor;
using Petabridge.Cmd.Host.Default.Connectivity;
using Petabridge.Cmd.Host.Default.Logging;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Akka.NET <see cref="IExtension"/> implementation for Petabridge.Cmd.
    /// </summary>
    public sealed class PetabridgeCmd : IExtension
    {
        private readonly ILoggingAdapter _pbmLog;
        private EndPoint _boundEndpoint;
        private readonly object _lock = new object();
        /// <summary>
        /// 0 before Start, 1 after; read and written only under _lock.
        /// </summary>
        private int _started;

        // for debugging purposes, keep reference to these.
        internal IActorRef CmdListener;
        internal IActorRef LocalClientRoot;
        internal IActorRef ClientManager;

        internal readonly Dictionary<string, CommandPaletteHandler> Commands = new Dictionary<string, CommandPaletteHandler>();

        internal PetabridgeCmd(PetabridgeCmdSettings settings, ExtendedActorSystem system)
        {
            Settings = settings;
            Sys = system;
            _pbmLog = Logging.GetLogger(system, typeof(PetabridgeCmd));
        }

        public PetabridgeCmdSettings Settings { get; }

        public ExtendedActorSystem Sys { get; }

        private async Task<EndPoint> AttemptToSetEndpoint()
        {
            var attemptTimeout = TimeSpan.FromSeconds(3);
            try
            {
                this._boundEndpoint = await CmdListener.Ask<EndPoint>(AkkaCmdListener.GetInboundEndpoint.Instance, attemptTimeout);
                return _boundEndpoint;
            }
            catch (Exception e)
            {
                _pbmLog.Debug(e, "Unable to retrieve inbound endpoint for petabridge.cmd listener within {0}", attemptTimeout);
                return null;
            }   
        }

        /// <summary>
        /// The endpoint where this listener can be reached - this is only
        /// known in the event that Cmd association has already been attempted.
        /// 
        /// Will attempt to resolve the endpoint on-demand.
        /// </summary>
        public EndPoint BoundEndpoint
        {
            get
            {
                if (_boundEndpoint != null)
                    return _boundEndpoint;

                if (CmdListener == null)
                    return null;

                // Blocks the caller for up to 3 seconds; on timeout null is returned and later
                // reads try again.
                AttemptToSetEndpoint().Wait();
                return _boundEndpoint;

            }
        }

        /// <summary>
        /// Can block, because reading BoundEndpoint may query the listener.
        /// </summary>
        public bool IsBound => BoundEndpoint != null;

        /// <summary>
        /// Returns the published instance to this actor system.
        /// </summary>
        /// <param name="sys">The actor system containing the extension</param>
        /// <returns>The Petabridge.Cmd TCP listener instance.</returns>
        public static PetabridgeCmd Get(ActorSystem sys)
        {
            return sys.WithExtension<PetabridgeCmd, PetabridgeCmdExtension>();
        }

        public void Start()
        {
            lock (_lock)
            {
                // Repeat calls to Start do nothing, so the top-level actors are created only once.
                if (_started == 0)
                {
                    // don't start all of the services unless we're really starting up
                    ClientManager = Sys.ActorOf(Props.Create(() => new ClientManagerActor()).WithDeploy(Deploy.Local), "pbm-client-manager"); // top-level actor that tracks clients
                    // The listener gets the Commands dictionary itself, so the default palettes
                    // added just below are visible to it.
                    this.CmdListener = Sys.ActorOf(Props.Create(() => new AkkaCmdListener(Settings, Commands, ClientManager)).WithDeploy(Deploy.Local), "petabridge.cmd"); // top-level actor that processes incoming TCP connections
                    this.LocalClientRoot = Sys.ActorOf(Props.Create(() => new LocalClientRootActor(CmdListener)).WithDeploy(Deploy.Local), "pbm-local-clients"); // top-level actor for local client TCP connections

                    // Palettes load while _started is still 0; once the flag is set,
                    // RegisterCommandPalette rejects all callers.
                    LoadDefaultPalettes();
                    if (Settings.LogPalettes)
                        foreach (var handler in Commands.Values)
                            _pbmLog.Info("Registered command palette [{0}]: {1}", handler.Palette.ModuleName,
                                string.Join(", ", handler.Palette.Commands.Keys));
                    // Not awaited: the endpoint is resolved in the background and BoundEndpoint
                    // retries if this fails.
                    AttemptToSetEndpoint();
                }

                _started = 1;
            }
        }

        /// <summary>
        /// Starts a local Pbm client under this <see cref="PetabridgeCmd"/> instance.
        /// 
        /// Used for debugging and testing purposes.
        /// </summary>
        /// <returns>A task that will complete when the client is connected.</returns>
        public async Task<IPbmClient> StartLocalClient(CancellationToken token)
        {
            return await LocalClientRoot.Ask<IPbmClient>(LocalClientRootActor.CreateClient.Instance, token).ConfigureAwait(false);
        }

        /// <inheritdoc cref="StartLocalClient(CancellationToken)"/>
        public Task<IPbmClient> StartLocalClient()
        {
            return StartLocalClient(CancellationToken.None);
        }

        private void LoadDefaultPalettes()
        {
            // all of the custom Petabridge commands come bundled here.
            RegisterCommandPalette(new LogCommandHandler());
            RegisterCommandPalette(new ConnectivityCommandHandler());
            RegisterCommandPalette(new ActorCommandPaletteHandler());
        }

        public bool RegisterCommandPalette(CommandPaletteHandler handler)
        {
            lock (_lock)
            {
                // Registrations are only accepted before Start.
                if (_started == 1)
                {
                    // too late
                    return false;
                }

                // Module names must be unique; the first handler registered for a name wins.
                if (Commands.ContainsKey(handler.Palette.ModuleName))
                {
                    // already exists
                    return false;
                }

                Commands[handler.Palette.ModuleName] = handler;

                handler.OnRegister(this);

                return true;
            }
        }
    }
}
