using Akka.Actor;

namespace Petabridge.Cmd.Host.Default.Connectivity
{
    /// <summary>
    /// Messages applicable to <see cref="ConnectivityCmd"/> and <see cref="ConnectivityHandlerActor"/>
    /// </summary>
    internal static class ConnectivityCmdMsgs
    {
        /// <summary>
        /// Intended to return the external IP address of the <see cref="ActorSystem"/> when queried.
        /// Useful for operators, primarily.
        /// </summary>
        public sealed class WhatIsMyIp : INoSerializationVerificationNeeded
        {
            private WhatIsMyIp()
            {
            }

           
            /// <summary>
            /// Stateless request, so one shared instance serves every use.
            /// </summary>
            public static readonly WhatIsMyIp Instance = new WhatIsMyIp();
        }

        /// <summary>
        /// Intended to return the uptime of the underlying <see cref="ActorSystem"/>.
        /// </summary>
        public sealed class GetUptime : INoSerializationVerificationNeeded
        {
            private GetUptime()
            {
            }

           
            /// <summary>
            /// Stateless request, so one shared instance serves every use.
            /// </summary>
            public static readonly GetUptime Instance = new GetUptime();
        }
    }
}
