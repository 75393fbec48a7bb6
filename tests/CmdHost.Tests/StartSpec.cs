/*
 * Checks the start lifecycle of the command host: duplicate module names are refused, Start binds
 * once and a second call keeps the endpoint, palettes are refused after the start, and a DNS host
 * name binds IPv4 and frees its port when the system terminates.
 */
using System.Net;
using System.Net.Sockets;
using Akka.Actor;
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class StartSpec : HostSpec
    {
        [Fact]
        public void Start_binds_the_configured_endpoint_once_and_then_refuses_palettes()
        {
            Assert.True(Cmd.RegisterCommandPalette(new EchoPaletteHandler("echo")));
            // A second palette under the same module name is refused.
            Assert.False(Cmd.RegisterCommandPalette(new EchoPaletteHandler("echo")));

            Cmd.Start();
            var endpoint = (IPEndPoint)Cmd.BoundEndpoint;
            Assert.Equal(IPAddress.Loopback, endpoint.Address);
            Assert.NotEqual(0, endpoint.Port);

            // A second Start leaves the endpoint unchanged.
            Cmd.Start();
            Assert.Equal(endpoint, Cmd.BoundEndpoint);
            Assert.False(Cmd.RegisterCommandPalette(new EchoPaletteHandler("echo2")));
        }

        [Fact]
        public async Task A_dns_name_binds_and_terminating_the_system_unbinds()
        {
            // A separate system is used so that the test can terminate it itself.
            var system = ActorSystem.Create("dns", "petabridge.cmd.host = localhost\npetabridge.cmd.port = 0");
            var cmd = PetabridgeCmd.Get(system);
            cmd.Start();
            Assert.True(cmd.IsBound);
            var endpoint = (IPEndPoint)cmd.BoundEndpoint;
            Assert.Equal(AddressFamily.InterNetwork, endpoint.AddressFamily);

            await system.Terminate();
            // Starting a listener on the same endpoint succeeds only if termination released the
            // port.
            var listener = new TcpListener(endpoint);
            listener.Start();
            listener.Stop();
        }
    }
}
