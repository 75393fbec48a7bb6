/*
 * Bridges one client's TCP connection actor and a child AkkaCmdController. PreStart registers this
 * actor as the connection's handler, creates the child named handler and sends it a palette
 * request. Bytes from the socket are split into payloads, deserialized into commands and told to
 * the child. Responses and the palette list coming back are serialized, framed and written to the
 * connection. Closing the connection stops this actor, and PostStop then sends Tcp.Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Akka.Actor;
using Akka.Event;
using Akka.Configuration;
using Akka.IO;
using Petabridge.Cmd.Common.Client;
using Petabridge.Cmd.Common.Util;
using Petabridge.Cmd.Host.Default;
using Petabridge.Cmd.Host.Default.Connectivity;
using Petabridge.Cmd.Serialization;
using Petabridge.Cmd.Host.Default.Logging;
using Petabridge.Cmd.Host.Default.Actor;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Used to manage communications and domain mappings with a specific client.
    /// </summary>
    internal sealed class AkkaRemoteCmdController : ReceiveActor
    {
        private readonly Akka.Actor.IActorRef _connection;
        /// <summary>
        /// Null until PreStart assigns it; Akka runs PreStart before delivering any message, so the
        /// handlers that forward to it see the child.
        /// </summary>
        private IActorRef _commandProcessor;
        private readonly ILoggingAdapter _log = Logging.GetLogger(Context);
        private readonly IReadOnlyDictionary<string, CommandPaletteHandler> _palettes;
        private readonly CommandSerializer _serializer = new CommandSerializer();
        private readonly MessageEncoder Encoder = new MessageEncoder();
        private readonly IPEndPoint _clientEndpoint;

        /// <summary>
        /// Tell sender the remote endpoint of the remote end
        /// </summary>
        public class GetEndpoint : INoSerializationVerificationNeeded
        {
            private GetEndpoint() { }

            public static readonly GetEndpoint Instance = new GetEndpoint();
        }

        public AkkaRemoteCmdController(Akka.Actor.IActorRef connection, IReadOnlyDictionary<string, CommandPaletteHandler> palettes, IPEndPoint clientEndpoint)
        {
            _palettes = palettes;
            _clientEndpoint = clientEndpoint;
            _connection = connection;

            // Same write path as the plain CommandResponse handler below but with no debug log;
            // wrapping a response in NoLogEnvelope selects this path.
            Receive<NoLogEnvelope<CommandResponse>>(response =>
            {
                var bytes = Encoder.Encode(_serializer.Serialize(response.Msg)); // serialize to client
                _connection.Tell(Tcp.Write.Create(bytes));
            });

            Receive<GetEndpoint>(ep =>
            {
                Sender.Tell(_clientEndpoint);
            });

            Receive<CommandResponse>(response =>
            {
                // Serialize first, then frame: Decode on the receive side splits one read into
                // several payloads, so every write goes through the same encoder.
                var bytes = Encoder.Encode(_serializer.Serialize(response)); // serialize to client

                if (_log.IsDebugEnabled)
                    _log.Debug("Sending {0} to client [{1} bytes]", response, bytes.Count);

                _connection.Tell(Tcp.Write.Create(bytes));
            });

            // forward palette requests to the command processor
            Receive<PbmClientProtocol.RequestPalettes>(a => _commandProcessor.Forward(a));

            // ignore the ClientOpen event
            Receive<PbmClientProtocol.ClientOpen>(_ => { });

            // The list carried by the message is not read; the palettes written come from the
            // dictionary passed at construction, in its enumeration order.
            Receive<IList<CommandPalette>>(p =>
            {
                /*
                    * Serialize and then send the CommandPalettes to the client.
                    * Clients will load this data into whatever rich input
                    * structure they need.
                    */
                var serPalettes = _serializer.Serialize(_palettes.Values.Select(x => x.Palette).ToList()); // serialize list of palettes directly
                var bytes = Encoder.Encode(serPalettes);
                _connection.Tell(Tcp.Write.Create(bytes));
                _log.Debug("Sending palettes to client...");
            });

            // log failed TCP commands
            Receive<Tcp.CommandFailed>(failed =>
            {
                _log.Error("petabridge.cmd write (akka.io) failed! {0}", failed.Cmd.FailureMessage);
            });

            Receive<Tcp.Received>(received =>
            {
                // One TCP read may yield any number of decoded payloads; each is deserialized and
                // told to the child in arrival order.
                foreach (var b in Encoder.Decode(received.Data))
                {
                    var cmd = _serializer.Deserialize(b);
                    _commandProcessor.Tell(cmd);
                }
            });

            Receive<Tcp.ConnectionClosed>(p =>
            {
                _log.Info("petabridge.cmd client disconnected. Shutting down...");
                // Stopping runs PostStop, which sends Tcp.Close, and stops the handler child along
                // with this actor.
                Context.Stop(Self);
            });

            Receive<Terminated>(t => t.ActorRef.Equals(connection), terminated =>
            {
                Context.Stop(Self);
            });

            Receive<Terminated>(t => t.ActorRef.Equals(_commandProcessor), terminated =>
            {
                Context.Stop(Self);
            });
        }

        protected override void PreStart()
        {
            // Registering makes the connection deliver Tcp.Received and close events to this
            // actor.
            _connection.Tell(new Tcp.Register(Self));

            _commandProcessor = Context.ActorOf(Props.Create(() => new AkkaCmdController(Self, _palettes, false)), "handler");

            // A reply of IList<CommandPalette> is handled above by writing the palettes to the
            // client right after it connects.
            _commandProcessor.Tell(PbmClientProtocol.RequestPalettes.Instance);
        }

        protected override void PostStop()
        {
            _log.Info("Terminating petabridge.cmd connection to client.");

            _connection.Tell(Tcp.Close.Instance);
        }
    }
}
