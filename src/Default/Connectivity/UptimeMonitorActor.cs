using System;
using Akka.Actor;

namespace Petabridge.Cmd.Host.Default.Connectivity
{
    /// <summary>
    /// Keeps track of how long <see cref="ActorSystem"/> has been running, and responds to requests
    /// for uptime information.
    /// </summary>
    internal sealed class UptimeMonitorActor : ReceiveActor
    {
        /// <summary>
        /// Captured when this actor is constructed, not when the ActorSystem started, so uptime
        /// counts from actor creation.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;

        public UptimeMonitorActor()
        {
            Receive<ConnectivityCmdMsgs.GetUptime>(_ =>
            {
                // A TimeSpan minus DateTime, e.g. started 10:00:00 and now 11:30:05 prints "Up for
                // 01:30:05 since" followed by the start time.
                Sender.Tell(new CommandResponse($"Up for {DateTime.UtcNow - _started} since {_started}"));
            });
        }
    }
}
