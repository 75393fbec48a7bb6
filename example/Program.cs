// The host's part, and no more: an actor system with the command host started through
// Akka.Hosting. Usage: dotnet run --project example -- [HOST [PORT]]
using Akka.Hosting;
using Microsoft.Extensions.Hosting;
using Petabridge.Cmd.Host;

var options = new PetabridgeCmdOptions();
if (args.Length > 0)
    options.Host = args[0];
if (args.Length > 1)
    options.Port = int.Parse(args[1]);

var host = Host.CreateDefaultBuilder()
    .ConfigureServices(services => services.AddAkka("example", (builder, _) =>
        builder.AddPetabridgeCmd(options, cmd =>
        {
            // A host program registers its own palettes here: cmd.RegisterCommandPalette(handler)
        })))
    .Build();

await host.RunAsync();
