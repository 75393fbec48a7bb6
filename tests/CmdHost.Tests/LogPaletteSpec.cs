/*
 * Covers the log palette: write at a level, peek filtered by count and level, and tail streaming
 * until tail-cancel on its session or until the local session closes. A second spec checks the
 * settings that log palettes at startup and cap memorized logs. Both raise the log level to INFO
 * so that info events are recorded.
 */
using Akka.Actor;
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class LogPaletteSpec : HostSpec
    {
        public LogPaletteSpec() : base("akka.loglevel = INFO")
        {
        }

        [Fact]
        public async Task Write_logs_at_its_level_and_peek_shows_events_at_or_above_a_level_newest_first()
        {
            // With default settings Start must log no "Registered command palette" info event.
            EventFilter.Info(contains: "Registered command palette").Expect(0, () => Cmd.Start());
            // One client is shared by every run, so the peeks see the events written before them.
            var client = await Cmd.StartLocalClient();

            var wrote = Assert.Single(await RunLocal(Line("log write", ("-m", "hello"), ("-l", "info")), client));
            // The level word "info" is echoed back as InfoLevel.
            Assert.Equal("Wrote: [InfoLevel][hello]", wrote.Msg);
            Assert.EndsWith("hello", Assert.Single(await RunLocal(Line("log peek"), client)).Msg);

            await RunLocal(Line("log write", ("-m", "w1"), ("-l", "warning")), client);
            await RunLocal(Line("log write", ("-m", "e1"), ("-l", "error")), client);
            // With -n 2 and -l warning, e1 comes before w1 because peek lists the newest first;
            // each event is its own response and only the last is final.
            var peeked = await RunLocal(Line("log peek", ("-n", "2"), ("-l", "warning")), client);
            Assert.Equal(new[] { "e1", "w1" }, peeked.Select(r => r.Msg.Split(' ').Last()));
            Assert.Equal(new[] { false, true }, peeked.Select(r => r.Final));

            // A count of -1 matches nothing and returns the no-match text as one response.
            var none = Assert.Single(await RunLocal(Line("log peek", ("-n", "-1")), client));
            Assert.Equal("Unable to find any matching logs.", none.Msg);

            // Omitting -m yields an errored response that names the mandatory [message] argument.
            var missing = Assert.Single(await RunLocal(Line("log write", ("-l", "info")), client));
            Assert.IsType<ErroredCommandResponse>(missing);
            Assert.Contains("[message]", missing.Msg);
        }

        [Fact]
        public async Task Tail_streams_events_until_tail_cancel_on_its_session()
        {
            Cmd.Start();
            using var tcp = Connect();
            // Discards the palette list the host sends on connect.
            tcp.Receive();

            // tail-cancel with no tail running still answers with one final response carrying the
            // empty response's message.
            tcp.Send(new InvokeCommand(Line("log tail-cancel"), 1));
            Assert.Equal(CommandResponse.Empty.Msg, Assert.Single(tcp.ReceiveUntilFinal()).Msg);

            tcp.Send(new InvokeCommand(Line("log tail", ("-l", "warning")), 2));
            // Gives the tail time to start before the warning is written, so the write lands while
            // it streams.
            Thread.Sleep(300);
            await RunLocal(Line("log write", ("-m", "tailed"), ("-l", "warning")));
            // The event arrives as a non-final response tagged with session 2, the session that
            // started the tail.
            var streamed = (CommandResponse)tcp.Receive();
            Assert.False(streamed.Final);
            Assert.Equal(2, streamed.SessionId);
            Assert.EndsWith("tailed", streamed.Msg);

            // The cancel is sent on session 2 and is answered by a final response on that session.
            tcp.Send(new InvokeCommand(Line("log tail-cancel"), 2));
            var cancelled = (CommandResponse)tcp.Receive();
            Assert.True(cancelled.Final);
            Assert.Equal(2, cancelled.SessionId);

            // The next message received is the uptime answer on session 3, which shows that the
            // "after" warning was not streamed.
            await RunLocal(Line("log write", ("-m", "after"), ("-l", "warning")));
            tcp.Send(new InvokeCommand(Line("net uptime"), 3));
            Assert.Equal(3, ((CommandResponse)tcp.Receive()).SessionId);
        }

        [Fact]
        public async Task Closing_the_session_ends_a_tail()
        {
            Cmd.Start();
            var client = await Cmd.StartLocalClient();
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // MoveNextAsync starts before the write, so the enumerator is already waiting when the
            // event is logged.
            var tail = client.RunCommand(Line("log tail", ("-l", "warning")), cancel.Token).GetAsyncEnumerator();
            var next = tail.MoveNextAsync();
            await Task.Delay(300);
            await RunLocal(Line("log write", ("-m", "tailed"), ("-l", "warning")));
            Assert.True(await next);
            Assert.EndsWith("tailed", tail.Current.Msg);

            // Cancelling the token ends the enumeration; the host's session actor stops
            // asynchronously, so the identity check is retried until it finds no actor.
            cancel.Cancel();
            Assert.False(await tail.MoveNextAsync());
            await tail.DisposeAsync();
            await AwaitAssertAsync(async () =>
            {
                var session = await Sys.ActorSelection("/user/petabridge.cmd/local0/session-1").Ask<ActorIdentity>(new Identify(1));
                Assert.Null(session.Subject);
            });
        }
    }

    public class LogSettingsSpec : HostSpec
    {
        /// <summary>
        /// The cap of two memorized logs is what limits the later peek.
        /// </summary>
        public LogSettingsSpec() : base(@"
akka.loglevel = INFO
petabridge.cmd.log-palettes-on-startup = on
petabridge.cmd.logging.max-memorized-logs = 2")
        {
        }

        [Fact]
        public async Task Settings_log_the_palettes_on_startup_and_bound_what_peek_can_see()
        {
            // Exactly one info event must list the actor palette's commands.
            EventFilter.Info(contains: "Registered command palette [actor]: hierarchy, system, ping, stop")
                .ExpectOne(() => Cmd.Start());
            var client = await Cmd.StartLocalClient();

            foreach (var message in new[] { "w1", "w2", "w3" })
                await RunLocal(Line("log write", ("-m", message), ("-l", "warning")), client);
            // Ten are asked for, but only the two newest of three writes remain: w3, then w2.
            var peeked = await RunLocal(Line("log peek", ("-n", "10"), ("-l", "warning")), client);
            Assert.Equal(new[] { "w3", "w2" }, peeked.Select(r => r.Msg.Split(' ').Last()));
        }
    }
}
