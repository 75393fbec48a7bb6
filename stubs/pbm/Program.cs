// Stand-in for the command-line client that operators use to reach the command host over TCP.
// It speaks the host's own wire format and parses command lines with the palettes that the host
// sends on connect.
//   pbm HOST:PORT MODULE COMMAND [SWITCH [VALUE]]...   runs one command and exits after its final response
//   pbm HOST:PORT                                       reads command lines from standard input
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Akka.IO;
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Host;
using Petabridge.Cmd.Serialization;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: pbm HOST:PORT [MODULE COMMAND [SWITCH [VALUE]]...]");
    return 2;
}

var colon = args[0].LastIndexOf(':');
using var tcp = new TcpClient();
await tcp.ConnectAsync(args[0][..colon].Trim('[', ']'), int.Parse(args[0][(colon + 1)..]));
var stream = tcp.GetStream();
var serializer = new CommandSerializer();
var encoder = new MessageEncoder();
var events = Channel.CreateUnbounded<object>();

_ = Task.Run(async () =>
{
    var buffer = new byte[65536];
    try
    {
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
            foreach (var frame in encoder.Decode(ByteString.CopyFrom(buffer, 0, read)))
                events.Writer.TryWrite(serializer.Deserialize(frame));
    }
    catch (IOException)
    {
    }

    events.Writer.TryWrite(Event.Closed);
});
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    events.Writer.TryWrite(Event.Interrupt);
};

IList<CommandPalette> palettes = null;
var interactive = args.Length == 1;
var inputEnded = false;
var running = false;
long session = 0;

while (true)
{
    switch (await events.Reader.ReadAsync())
    {
        case IList<CommandPalette> received:
            palettes = received;
            if (interactive)
                _ = Task.Run(ReadInput);
            else if (!Send(args[1..]))
                return 2;
            break;
        case CommandResponse response:
            (response is ErroredCommandResponse ? Console.Error : Console.Out).WriteLine(response.Msg);
            if (!response.Final)
                break;
            running = false;
            if (!interactive)
                return response is ErroredCommandResponse ? 1 : 0;
            if (inputEnded)
                return 0;
            break;
        case string line:
            var words = Regex.Matches(line, "\"([^\"]*)\"|[^\\s\"]+")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
            if (words.Count > 0)
                Send(words);
            break;
        case Event.EndOfInput:
            inputEnded = true;
            if (!running)
                return 0;
            // A command that ends at once still gets its answer; a streaming one is closed.
            _ = Task.Delay(1000).ContinueWith(_ => events.Writer.TryWrite(Event.GraceOver));
            break;
        case Event.GraceOver:
        case Event.Interrupt:
            if (!running)
                return 0;
            Write(new CloseSession(session));
            running = false;
            if (interactive && !inputEnded)
                break;
            return 0;
        case Event.Closed:
            Console.Error.WriteLine("The command host closed the connection.");
            return 1;
    }
}

// A line typed while a command still streams goes on that command's session.
bool Send(IReadOnlyList<string> words)
{
    var command = Parse(words, out var error);
    if (command == null)
    {
        Console.Error.WriteLine(error);
        return false;
    }

    if (!running)
        session++;
    running = true;
    Write(new InvokeCommand(command, session));
    return true;
}

// MODULE COMMAND, then switches: a flag takes no value, any other switch takes the next word.
Command Parse(IReadOnlyList<string> words, out string error)
{
    error = null;
    var modules = "Modules: " + string.Join(", ", palettes.Select(p => p.ModuleName));
    var palette = palettes.FirstOrDefault(p => p.ModuleName == words[0]);
    if (palette == null)
    {
        error = $"Unknown module [{words[0]}]. {modules}";
        return null;
    }

    if (words.Count < 2 || !palette.Commands.TryGetValue(words[1], out var definition))
    {
        error = $"Unknown command [{words.ElementAtOrDefault(1)}] in module [{palette.ModuleName}]. " +
                $"Commands: {string.Join(", ", palette.Commands.Keys)}. {modules}";
        return null;
    }

    var arguments = new List<Tuple<string, string>>();
    for (var i = 2; i < words.Count; i++)
    {
        var argumentSwitch = words[i];
        var isFlag = definition.Arguments.Any(a => a.IsFlag && a.Switch.Contains(argumentSwitch));
        var value = !isFlag && i + 1 < words.Count ? words[++i] : null;
        arguments.Add(Tuple.Create(argumentSwitch, value));
    }

    return new Command(palette.ModuleName, definition.Name, arguments);
}

void Write(object message)
{
    stream.Write(encoder.Encode(serializer.Serialize(message)).ToArray());
}

void ReadInput()
{
    string line;
    while ((line = Console.ReadLine()) != null)
        events.Writer.TryWrite(line);
    events.Writer.TryWrite(Event.EndOfInput);
}

internal enum Event
{
    EndOfInput,
    GraceOver,
    Interrupt,
    Closed
}
