using System.Net;
using System.Net.Sockets;
using Akka.Actor;
using Akka.IO;
using Petabridge.Cmd.Common.Client;
using Petabridge.Cmd.Host;
using Petabridge.Cmd.Serialization;

namespace CmdHost.Tests
{
    /// <summary>
    /// An actor system whose command host binds a free port on 127.0.0.1, with the two ways a
    /// client reaches it: over TCP and in process.
    /// </summary>
    public abstract class HostSpec : Akka.TestKit.Xunit2.TestKit
    {
        protected const string HostConfig = @"
petabridge.cmd.host = 127.0.0.1
petabridge.cmd.port = 0";

        protected HostSpec(string config = "") : base(config + HostConfig)
        {
            Cmd = PetabridgeCmd.Get(Sys);
        }

        protected PetabridgeCmd Cmd { get; }

        protected TcpSession Connect()
        {
            return new TcpSession((IPEndPoint)Cmd.BoundEndpoint);
        }

        /// <summary>
        /// A command from its module and name, e.g. "log write", and its (switch, value) pairs.
        /// </summary>
        protected static Command Line(string moduleAndName, params (string Switch, string Value)[] arguments)
        {
            var words = moduleAndName.Split(' ');
            return new Command(words[0], words[1], arguments.Select(a => Tuple.Create(a.Switch, a.Value)).ToList());
        }

        /// <summary>
        /// Runs a command through an in-process client (a new one by default), up to its final
        /// response.
        /// </summary>
        protected async Task<List<CommandResponse>> RunLocal(Command command, IPbmClient client = null)
        {
            client ??= await Cmd.StartLocalClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var responses = new List<CommandResponse>();
            await foreach (var response in client.RunCommand(command, timeout.Token))
                responses.Add(response);
            Assert.True(responses.Count > 0 && responses[^1].Final, "no final response to " + command);
            return responses;
        }
    }

    /// <summary>
    /// A client connection over TCP, speaking the host's own wire format.
    /// </summary>
    public sealed class TcpSession : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly NetworkStream _stream;
        private readonly MessageEncoder _encoder = new MessageEncoder();
        private readonly CommandSerializer _serializer = new CommandSerializer();
        private readonly Queue<object> _received = new Queue<object>();

        public TcpSession(IPEndPoint endpoint)
        {
            _client.Connect(endpoint);
            _stream = _client.GetStream();
            _stream.ReadTimeout = 10000;
        }

        public void Send(object message)
        {
            Write(_encoder.Encode(_serializer.Serialize(message)).ToArray());
        }

        public void Write(byte[] bytes)
        {
            _stream.Write(bytes);
            _stream.Flush();
        }

        /// <summary>
        /// The next message from the host; null once the host has closed the connection.
        /// </summary>
        public object Receive()
        {
            var buffer = new byte[65536];
            while (_received.Count == 0)
            {
                var read = _stream.Read(buffer);
                if (read == 0)
                    return null;
                foreach (var frame in _encoder.Decode(ByteString.CopyFrom(buffer, 0, read)))
                    _received.Enqueue(_serializer.Deserialize(frame));
            }

            return _received.Dequeue();
        }

        public List<CommandResponse> ReceiveUntilFinal()
        {
            var responses = new List<CommandResponse>();
            do
            {
                responses.Add((CommandResponse)Receive());
            } while (!responses[^1].Final);

            return responses;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
