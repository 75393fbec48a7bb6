/*
 * Covers the net palette: uptime and myip over TCP, the client list as clients come and go, and
 * dropping every client at once.
 */
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class NetPaletteSpec : HostSpec
    {
        [Fact]
        public void Uptime_and_myip_answer_a_tcp_client()
        {
            Cmd.Start();
            using var tcp = Connect();
            tcp.Receive();

            tcp.Send(new InvokeCommand(Line("net uptime"), 1));
            // Each of these commands answers with one response, which is also the final one.
            Assert.StartsWith("Up for ", Assert.Single(tcp.ReceiveUntilFinal()).Msg);
            tcp.Send(new InvokeCommand(Line("net myip"), 2));
            Assert.Equal("127.0.0.1", Assert.Single(tcp.ReceiveUntilFinal()).Msg);
        }

        [Fact]
        public async Task Clients_lists_each_client_until_it_disconnects_and_drop_all_clients_disconnects_them()
        {
            Cmd.Start();
            using var tcp = Connect();
            tcp.Receive();
            var leaving = Connect();
            leaving.Receive();
            var client = await Cmd.StartLocalClient();

            var clients = await RunLocal(Line("net clients"), client);
            // Two TCP clients and one local client give one line per client plus a total line,
            // four in all.
            Assert.Equal(4, clients.Count);
            Assert.Equal(2, clients.Count(c => c.Msg.EndsWith("| Remote")));
            Assert.Contains(clients, c => c.Msg.EndsWith("| Local"));
            Assert.Equal("Total: 3", clients[3].Msg);

            leaving.Dispose();
            // The host notices the closed socket asynchronously, so the check is retried until the
            // total drops to 2.
            await AwaitAssertAsync(async () => Assert.Equal("Total: 2", (await RunLocal(Line("net clients"), client))[^1].Msg));

            // Afterwards the TCP stream reads end of stream and the local client's next command is
            // answered with an error.
            await RunLocal(Line("net drop-all-clients"), client);
            Assert.Null(tcp.Receive());
            Assert.IsType<ErroredCommandResponse>(Assert.Single(await RunLocal(Line("net uptime"), client)));
        }
    }
}
