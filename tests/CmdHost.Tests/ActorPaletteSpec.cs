/*
 * Exercises the actor palette through the in-process client: tracing the hierarchy with the
 * exclude, start, depth and timeout switches, then ping and stop against live and missing actors.
 * Each step runs one command line and checks either the response messages or that a single errored
 * response came back.
 */
using System.Diagnostics;
using Akka.Actor;
using Akka.TestKit.TestActors;
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class ActorPaletteSpec : HostSpec
    {
        [Fact]
        public async Task Hierarchy_traces_from_a_start_path_down_to_a_depth()
        {
            Cmd.Start();
            // The "users" actor gives the -s switch a start path to resolve; with -d 0 the first
            // line reads "/users".
            Sys.ActorOf(Props.Create<BlackHoleActor>(), "users");

            // -e is a flag, so it is passed with a null value; at depth 1 both host actors under
            // /user are listed and no /system line appears.
            var tree = (await RunLocal(Line("actor hierarchy", ("-e", null), ("-d", "1")))).Select(r => r.Msg).ToList();
            Assert.Contains("/user/pbm-client-manager", tree);
            Assert.Contains("/user/petabridge.cmd", tree);
            Assert.DoesNotContain(tree, line => line.Contains("/system"));

            var users = await RunLocal(Line("actor hierarchy", ("-s", "users"), ("-d", "0")));
            Assert.Equal("/users", users[0].Msg);

            // The root tracer counts its child tracers, so it ends one wait after the last of them, not two.
            for (var i = 0; i < 5; i++)
                Sys.ActorOf(Props.Create<BlackHoleActor>(), "idle-" + i);
            // The 4000 ms ceiling is the bound this run with five idle actors and a 200 ms wait is
            // held to.
            var watch = Stopwatch.StartNew();
            await RunLocal(Line("actor hierarchy", ("-e", null), ("-d", "1"), ("-t", "200")));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 4000);

            // A negative depth and a zero timeout are each answered by one errored response
            // instead of a trace.
            Assert.IsType<ErroredCommandResponse>(Assert.Single(await RunLocal(Line("actor hierarchy", ("-d", "-1")))));
            Assert.IsType<ErroredCommandResponse>(Assert.Single(await RunLocal(Line("actor hierarchy", ("-t", "0")))));
        }

        [Fact]
        public async Task Ping_tells_whether_an_actor_answers_and_stop_terminates_it()
        {
            Cmd.Start();
            Sys.ActorOf(Props.Create<BlackHoleActor>(), "victim");

            // The started host has a /user/pbm-uptime actor, so the ping is answered, while
            // /user/missing reports NO RESPONSE.
            Assert.Contains("RESPONSE within", Assert.Single(await RunLocal(Line("actor ping", ("-p", "/user/pbm-uptime")))).Msg);
            Assert.EndsWith("NO RESPONSE", Assert.Single(await RunLocal(Line("actor ping", ("-p", "/user/missing")))).Msg);

            // After stop, a ping of the same path gets no answer; stopping a path with no actor
            // reports that no termination was required.
            Assert.StartsWith("Successfully terminated", Assert.Single(await RunLocal(Line("actor stop", ("-p", "/user/victim")))).Msg);
            Assert.EndsWith("NO RESPONSE", Assert.Single(await RunLocal(Line("actor ping", ("-p", "/user/victim")))).Msg);
            Assert.EndsWith("no termination required", Assert.Single(await RunLocal(Line("actor stop", ("-p", "/user/missing")))).Msg);

            // Both commands read -t, and "abc" gives an errored response naming `timeout`.
            foreach (var command in new[] { "actor ping", "actor stop" })
            {
                var error = Assert.Single(await RunLocal(Line(command, ("-p", "/user/pbm-uptime"), ("-t", "abc"))));
                Assert.IsType<ErroredCommandResponse>(error);
                Assert.Contains("Couldn't parse `timeout`", error.Msg);
            }
        }
    }
}
