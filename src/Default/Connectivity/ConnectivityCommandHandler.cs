/*
 * Wires up the connectivity commands. Registration creates one uptime actor at the system level
 * and builds handler Props that capture it and the client manager, so HandlerProps is null until
 * OnRegister has run. The handler actor routes each command to the actor that answers it, passing
 * the client as sender so replies bypass the handler. It also relays its IP child's endpoint
 * request to its own parent.
 */
using Akka.Actor;
using Akka.Event;

namespace Petabridge.Cmd.Host.Default.Connectivity
{
    internal sealed class ConnectivityCommandHandler : CommandPaletteHandler
    {
        private Props _handler;
        private IActorRef _uptimeActor;

        public ConnectivityCommandHandler() : base(ConnectivityCmd.ConnectivityCommands)
        {
        }

        public override Props HandlerProps => _handler;

        public override void OnRegister(PetabridgeCmd plugin)
        {
            _uptimeActor = plugin.Sys.ActorOf(Props.Create(() => new UptimeMonitorActor()), "pbm-uptime");
            _handler = Props.Create(() => new ConnectivityHandlerActor(_uptimeActor, plugin.ClientManager));
        }
    }

    internal sealed class ConnectivityHandlerActor : CommandHandlerActor
    {
        private readonly IActorRef _clientConnectionManager;
        private IActorRef _ipEndpointActor;

        public ConnectivityHandlerActor(IActorRef uptimeActor, IActorRef clientConnectionManager) :
            base(ConnectivityCmd.ConnectivityCommands)
        {
            _clientConnectionManager = clientConnectionManager;
            // The IpActor child asks this actor for the endpoint in its PreStart. Forward keeps
            // the child as sender, so the parent's answer goes straight back to it.
            Receive<AkkaRemoteCmdController.GetEndpoint>(e =>
            {
                // forward it upstream to our parent
                Context.Parent.Forward(e);
            });

            Process(ConnectivityCmd.UptimeDef.Name, command =>
            {
                uptimeActor.Tell(ConnectivityCmdMsgs.GetUptime.Instance, Sender);
            });

            Process(ConnectivityCmd.GetIpAddress.Name, command =>
            {
                _ipEndpointActor.Tell(ConnectivityCmdMsgs.WhatIsMyIp.Instance, Sender);
            });

            Process(ConnectivityCmd.GetClientsDef.Name, command =>
            {
                _clientConnectionManager.Tell(ClientManagerActor.GetClients.Instance, Sender);
            });

            Process(ConnectivityCmd.DropAllClientsDef.Name, command =>
            {
                _clientConnectionManager.Tell(ClientManagerActor.DropAllClients.Instance, Sender);
            });
        }

        protected override void PreStart()
        {
            // Created in PreStart, before any message is processed, so _ipEndpointActor is set
            // before the IP command can arrive.
            _ipEndpointActor = Context.ActorOf(Props.Create(() => new IpActor()), "ip");
        }
    }
}
