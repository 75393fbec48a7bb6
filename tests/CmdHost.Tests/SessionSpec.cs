/*
 * Covers the session protocol of the command host: palettes first on connect, each response tagged
 * with the session id the client chose, frames split across writes or packed into one, and the
 * in-process client reaching the same command handling.
 */
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class SessionSpec : HostSpec
    {
        [Fact]
        public void A_tcp_client_gets_the_palettes_then_each_response_carries_its_session()
        {
            Cmd.Start();
            using var client = Connect();

            var palettes = Assert.IsAssignableFrom<IList<CommandPalette>>(client.Receive());
            // Palettes arrive in the order log, net, actor, so index 2 is the actor palette, whose
            // exclude flag has two switches.
            Assert.Equal(new[] { "log", "net", "actor" }, palettes.Select(p => p.ModuleName));
            var exclude = palettes[2].Commands["hierarchy"].ArgumentsByName["exclude-system-actors"];
            Assert.True(exclude.IsFlag);
            Assert.Equal(new[] { "-e", "-E" }, exclude.Switch);

            // The client picks the session id; 7 is echoed on every response.
            client.Send(new InvokeCommand(Line("net clients"), 7));
            var responses = client.ReceiveUntilFinal();
            Assert.All(responses, r => Assert.Equal(7, r.SessionId));
            Assert.Equal(new[] { false, true }, responses.Select(r => r.Final));
            // With one client connected, net clients sends one listing line and then a final
            // "Total: 1".
            Assert.Equal("Total: 1", responses[1].Msg);

            // A session whose tail still streams can run a command of another module.
            client.Send(new InvokeCommand(Line("log tail", ("-l", "error")), 9));
            client.Send(new InvokeCommand(Line("net uptime"), 9));
            // Only the final response is checked, since it belongs to the uptime command.
            Assert.StartsWith("Up for", client.ReceiveUntilFinal()[^1].Msg);

            // An unknown module is answered by a single final errored response on session 8.
            client.Send(new InvokeCommand(Line("nope run"), 8));
            var error = Assert.IsType<ErroredCommandResponse>(client.Receive());
            Assert.True(error.Final);
            Assert.Equal(8, error.SessionId);
        }

        [Fact]
        public void Frames_split_over_reads_or_sharing_one_still_run()
        {
            Cmd.Start();
            using var client = Connect();
            client.Receive();

            var encoder = new Petabridge.Cmd.Serialization.MessageEncoder();
            var serializer = new Petabridge.Cmd.Serialization.CommandSerializer();
            // Two framed commands are concatenated; the first write holds all but the last five
            // bytes, so it carries the whole first frame plus part of the second.
            var bytes = new[] { 1, 2 }
                .SelectMany(id => encoder.Encode(serializer.Serialize(new InvokeCommand(Line("net uptime"), id))).ToArray())
                .ToArray();
            client.Write(bytes[..^5]);
            Thread.Sleep(200);
            client.Write(bytes[^5..]);

            // The two responses may arrive in either order, so their ids are sorted before
            // comparing.
            var responses = new[] { client.Receive(), client.Receive() }.Cast<CommandResponse>().ToList();
            Assert.Equal(new long[] { 1, 2 }, responses.Select(r => r.SessionId).OrderBy(id => id));
            Assert.All(responses, r => Assert.StartsWith("Up for", r.Msg));
        }

        [Fact]
        public async Task The_in_process_client_runs_commands_through_the_same_controller()
        {
            Cmd.Start();
            var client = await Cmd.StartLocalClient();

            var address = Assert.Single(await RunLocal(Line("actor system"), client));
            // actor system answers with the system's default address.
            Assert.Equal(((Akka.Actor.ExtendedActorSystem)Sys).Provider.DefaultAddress.ToString(), address.Msg);

            var error = Assert.Single(await RunLocal(Line("nope run"), client));
            Assert.IsType<ErroredCommandResponse>(error);
        }
    }
}
