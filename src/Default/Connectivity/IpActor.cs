/*
 * Answers what-is-my-IP requests once it knows the endpoint. At start it asks its parent for one
 * and stashes every message until an IPEndPoint arrives, then replays them.
 */
using System.Net;
using Akka.Actor;
using Akka.Dispatch;

namespace Petabridge.Cmd.Host.Default.Connectivity
{
    /// <summary>
    /// Monitors <see cref="AkkaRemoteCmdController"/> to hand reply to what's your IP / endpoint requests.
    /// </summary>
    internal sealed class IpActor : ReceiveActor, IWithUnboundedStash, IRequiresMessageQueue<IUnboundedDequeBasedMessageQueueSemantics>
    {
        private IPEndPoint _clientAddress;

        public IpActor()
        {
            WaitingForEndpoint();
        }

        public IStash Stash { get; set; }
        
        private void WaitingForEndpoint()
        {
            Receive<IPEndPoint>(ep =>
            {
                _clientAddress = ep;
                // Unstashed messages run after this one, by which time Become(Ready) has taken
                // effect, so queued IP requests are answered.
                Stash.UnstashAll();
                Become(Ready);
            });
            
            ReceiveAny(_ => Stash.Stash());
        }

        private void Ready()
        {
            Receive<ConnectivityCmdMsgs.WhatIsMyIp>(_ =>
            {
                // Only the address is returned; the port is dropped.
                Sender.Tell(new CommandResponse(_clientAddress.Address.ToString()));
            });
        }

        protected override void PreStart()
        {
            Context.Parent.Tell(AkkaRemoteCmdController.GetEndpoint.Instance);
        }
    }
}
