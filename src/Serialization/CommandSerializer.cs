/*
 * Serialize writes one type-code byte, then the message's fields through BinaryWriter; Deserialize
 * reads the code and rebuilds that type, reading the fields in exactly the order they were
 * written, so the two sides must change together. Strings carry a presence flag, so null survives
 * the round trip. Lists carry an Int32 count followed by their items. A palette is written nested:
 * module name, then its commands, then each command's arguments with their switches and default
 * values, and ReadPalette rebuilds the same nesting through the definition builders.
 */
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Serialization
{
    /// <summary>
    /// The TCP wire format of the messages between a client and the command host. Each message
    /// starts with its own type code; no type name is ever read from the wire.
    /// </summary>
    public sealed class CommandSerializer
    {
        private const byte CommandCode = 1;
        private const byte InvokeCommandCode = 2;
        private const byte CloseSessionCode = 3;
        private const byte ResponseCode = 4;
        private const byte ErroredResponseCode = 5;
        private const byte PalettesCode = 6;

        /// <summary>
        /// Writes a <see cref="Command"/>, <see cref="InvokeCommand"/>, <see cref="CloseSession"/>,
        /// <see cref="CommandResponse"/> or a list of <see cref="CommandPalette"/>.
        /// </summary>
        public byte[] Serialize(object message)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                switch (message)
                {
                    // InvokeCommand derives from Command, so this case must come first; swapped,
                    // an invoke would match the Command case and be written without its session
                    // id.
                    case InvokeCommand invoke:
                        writer.Write(InvokeCommandCode);
                        writer.Write(invoke.SessionId);
                        WriteCommand(writer, invoke);
                        break;
                    case Command command:
                        writer.Write(CommandCode);
                        WriteCommand(writer, command);
                        break;
                    case CloseSession close:
                        writer.Write(CloseSessionCode);
                        writer.Write(close.SessionId);
                        break;
                    case CommandResponse response:
                        // The code alone records whether the response is errored, so the subtype
                        // survives the round trip.
                        writer.Write(response is ErroredCommandResponse ? ErroredResponseCode : ResponseCode);
                        WriteString(writer, response.Msg);
                        writer.Write(response.Final);
                        writer.Write(response.SessionId);
                        break;
                    // Any enumerable of palettes matches here; Deserialize returns it as a
                    // List<CommandPalette>.
                    case IEnumerable<CommandPalette> palettes:
                        writer.Write(PalettesCode);
                        WriteList(writer, palettes.ToList(), WritePalette);
                        break;
                    default:
                        throw new ArgumentException($"Can't serialize messages of type [{message.GetType()}].");
                }
            }

            // The writer is disposed first, which flushes it; MemoryStream.ToArray still works
            // after the stream is closed.
            return stream.ToArray();
        }

        /// <summary>
        /// Reads a message written by <see cref="Serialize"/>.
        /// </summary>
        public object Deserialize(byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes));
            var code = reader.ReadByte();
            switch (code)
            {
                case CommandCode:
                    return ReadCommand(reader);
                case InvokeCommandCode:
                    // The session id comes before the command, mirroring Serialize.
                    var sessionId = reader.ReadInt64();
                    return new InvokeCommand(ReadCommand(reader), sessionId);
                case CloseSessionCode:
                    return new CloseSession(reader.ReadInt64());
                case ResponseCode:
                case ErroredResponseCode:
                    var msg = ReadString(reader);
                    var final = reader.ReadBoolean();
                    var response = code == ErroredResponseCode
                        ? new ErroredCommandResponse(msg, final)
                        : new CommandResponse(msg, final);
                    // The session id is written last, so it is read last and set after
                    // construction.
                    response.SessionId = reader.ReadInt64();
                    return response;
                case PalettesCode:
                    return ReadList(reader, ReadPalette);
                default:
                    // An unrecognised first byte throws ArgumentException.
                    throw new ArgumentException($"Unknown message type code [{code}].");
            }
        }

        private static void WriteCommand(BinaryWriter writer, Command command)
        {
            WriteString(writer, command.Module);
            WriteString(writer, command.Name);
            WriteList(writer, command.Arguments, (w, a) =>
            {
                WriteString(w, a.Item1);
                // Item2 is null for a flag; WriteString keeps that null across the wire.
                WriteString(w, a.Item2);
            });
        }

        private static Command ReadCommand(BinaryReader reader)
        {
            var module = ReadString(reader);
            var name = ReadString(reader);
            var arguments = ReadList(reader, r => Tuple.Create(ReadString(r), ReadString(r)));
            return new Command(module, name, arguments);
        }

        private static void WritePalette(BinaryWriter writer, CommandPalette palette)
        {
            WriteString(writer, palette.ModuleName);
            WriteList(writer, palette.Commands.Values.ToList(), (w, command) =>
            {
                WriteString(w, command.Name);
                WriteString(w, command.Description);
                WriteList(w, command.Arguments, (aw, argument) =>
                {
                    WriteString(aw, argument.Name);
                    WriteString(aw, argument.Description);
                    WriteList(aw, argument.Switch, WriteString);
                    aw.Write(argument.IsMandatory);
                    aw.Write(argument.AllowMultiple);
                    aw.Write(argument.IsFlag);
                    WriteList(aw, argument.DefaultValues, WriteString);
                });
            });
        }

        private static CommandPalette ReadPalette(BinaryReader reader)
        {
            var moduleName = ReadString(reader);
            var commands = ReadList(reader, r =>
            {
                var builder = new CommandDefinitionBuilder().WithName(ReadString(r)).WithDescription(ReadString(r));
                // The count is read inline instead of through ReadList because each argument is
                // added through WithArgument; the reads inside must match the writes of argument
                // fields in WritePalette one for one.
                var argumentCount = r.ReadInt32();
                for (var i = 0; i < argumentCount; i++)
                {
                    builder.WithArgument(a =>
                    {
                        a.WithName(ReadString(r)).WithDescription(ReadString(r));
                        foreach (var argumentSwitch in ReadList(r, ReadString))
                            a.WithSwitch(argumentSwitch);
                        // The chain evaluates left to right, so the three booleans are read as
                        // IsMandatory, AllowMultiple, IsFlag, the order WritePalette wrote them.
                        a.IsMandatory(r.ReadBoolean()).AllowMultiple(r.ReadBoolean()).TreatAsFlag(r.ReadBoolean())
                            .WithDefaultValues(ReadList(r, ReadString).ToArray());
                    });
                }

                return builder.Build();
            });
            return new CommandPalette(moduleName, commands);
        }

        private static void WriteList<T>(BinaryWriter writer, IReadOnlyCollection<T> items, Action<BinaryWriter, T> write)
        {
            // For example, the list ["a", null] is written as the Int32 2, then true and the
            // string "a", then false.
            writer.Write(items.Count);
            foreach (var item in items)
                write(writer, item);
        }

        private static List<T> ReadList<T>(BinaryReader reader, Func<BinaryReader, T> read)
        {
            var count = reader.ReadInt32();
            // A negative count makes this constructor throw ArgumentOutOfRangeException.
            var items = new List<T>(count);
            for (var i = 0; i < count; i++)
                items.Add(read(reader));
            return items;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // BinaryWriter.Write(string) adds its own length prefix and UTF-8 bytes after this
            // flag.
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }

        private static string ReadString(BinaryReader reader)
        {
            // A false flag means the writer had null and wrote nothing more for it.
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
