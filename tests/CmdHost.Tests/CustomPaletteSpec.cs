/*
 * Registers an echo palette before Start and checks that its handler actor answers through the
 * in-process client. Also checks that malformed lines for that palette each come back as a single
 * errored response containing a specific message.
 */
using Akka.Actor;
using Petabridge.Cmd.Host;

namespace CmdHost.Tests
{
    public class CustomPaletteSpec : HostSpec
    {
        [Fact]
        public async Task A_registered_palette_answers_its_commands()
        {
            Cmd.RegisterCommandPalette(new EchoPaletteHandler("echo"));
            Cmd.Start();

            // -t given twice collects both values in order and -l is a flag with no value, so the
            // expected text is "hi [a,b] loud".
            var response = Assert.Single(await RunLocal(
                Line("echo say", ("-m", "hi"), ("-t", "a"), ("-t", "b"), ("-l", null))));
            Assert.Equal("hi [a,b] loud", response.Msg);
        }

        [Fact]
        public async Task Each_validation_rule_answers_with_its_error()
        {
            Cmd.RegisterCommandPalette(new EchoPaletteHandler("echo"));
            Cmd.Start();
            // Each case breaks one rule of the say definition: an undeclared command, no mandatory
            // -m, an undeclared switch, a single-valued switch repeated, and a non-flag switch
            // without a value.
            var cases = new (Command Command, string Error)[]
            {
                (Line("echo shout", ("-m", "hi")), "Unknown command [shout]"),
                (Line("echo say"), "Missing mandatory argument [message]"),
                (Line("echo say", ("-m", "hi"), ("-q", "x")), "Unknown switch [-q]"),
                (Line("echo say", ("-m", "a"), ("-m", "b")), "[message] may only be given once"),
                (Line("echo say", ("-m", null)), "[message] needs a value"),
            };

            foreach (var (command, error) in cases)
            {
                var response = Assert.Single(await RunLocal(command));
                Assert.IsType<ErroredCommandResponse>(response);
                Assert.Contains(error, response.Msg);
            }
        }
    }

    /// <summary>
    /// A palette as a host program writes one: <c>say -m MESSAGE [-t TAG]... [-l]</c>.
    /// </summary>
    public sealed class EchoPaletteHandler : CommandPaletteHandler
    {
        /// <summary>
        /// -m is mandatory and single-valued, -t may repeat, and -l is a flag that takes no value.
        /// </summary>
        private static readonly CommandDefinition Say = new CommandDefinitionBuilder()
            .WithName("say")
            .WithArgument(a => a.WithName("message").WithSwitch("-m").IsMandatory(true))
            .WithArgument(a => a.WithName("tag").WithSwitch("-t").AllowMultiple(true))
            .WithArgument(a => a.WithName("loud").WithSwitch("-l").TreatAsFlag(true))
            .Build();

        public EchoPaletteHandler(string moduleName) : base(new CommandPalette(moduleName, new[] { Say }))
        {
        }

        /// <summary>
        /// Each handler actor is built from the palette this handler was constructed with.
        /// </summary>
        public override Props HandlerProps => Props.Create(() => new EchoActor(Palette));

        private sealed class EchoActor : CommandHandlerActor
        {
            public EchoActor(CommandPalette palette) : base(palette)
            {
                Process("say", (command, arguments) =>
                {
                    // The flag is passed with a null value, and the test expects -l alone to yield
                    // " loud", so its presence is what counts.
                    var loud = arguments.ArgumentValues("loud").Any() ? " loud" : "";
                    // Single holds because -m is mandatory and may appear once; with no -t the
                    // tags print as "[]".
                    Sender.Tell(new CommandResponse(
                        $"{arguments.ArgumentValues("message").Single()} [{string.Join(",", arguments.ArgumentValues("tag"))}]{loud}"));
                });
            }
        }
    }
}
