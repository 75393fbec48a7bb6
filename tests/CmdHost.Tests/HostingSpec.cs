/*
 * Starts a generic host that adds the actor system and the command host through the hosting
 * extension. It checks that options given in code override HOCON appended earlier, and that the
 * configure callback registered its palette before the host bound.
 */
using System.Net;
using Akka.Actor;
using Akka.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class HostingSpec
    {
        [Fact]
        public async Task AddPetabridgeCmd_applies_the_options_and_configures_before_the_start()
        {
            using var host = new HostBuilder()
                .ConfigureServices(services => services.AddAkka("hosted", (builder, _) =>
                    builder.AddHocon("petabridge.cmd { host = 0.0.0.0, port = 9110 }", HoconAddMode.Append)
                        .AddPetabridgeCmd(new PetabridgeCmdOptions { Host = "127.0.0.1", Port = 0 },
                        cmd => cmd.RegisterCommandPalette(new EchoPaletteHandler("echo")))))
                .Build();
            await host.StartAsync();

            var endpoint = (IPEndPoint)PetabridgeCmd.Get(host.Services.GetRequiredService<ActorSystem>()).BoundEndpoint;
            Assert.Equal(IPAddress.Loopback, endpoint.Address);
            Assert.NotEqual(9110, endpoint.Port);
            using var client = new TcpSession(endpoint);
            // The first message a new TCP client receives is the palette list, which contains
            // echo.
            var palettes = Assert.IsAssignableFrom<IList<CommandPalette>>(client.Receive());
            Assert.Contains("echo", palettes.Select(p => p.ModuleName));

            await host.StopAsync();
        }
    }
}
