/*
 * Routes commands from one client to per-palette handler actors and relays their responses back to
 * the client's reply actor. A Command whose module names a registered palette goes to a child
 * created on first use for that palette. An InvokeCommand instead goes through a per-session
 * SessionSequencer child. Paired dictionaries map children to their keys in both directions, so
 * Terminated messages can clear the entries. The controller announces itself to the reply actor on
 * start and stops itself when that actor terminates.
 */
using System.Net;
using Akka.Actor;
using Akka.Event;
using Petabridge.Cmd.Common;
using Petabridge.Cmd.Common.Client;
using Petabridge.Cmd.Common.Util;
using Petabridge.Cmd.Host.Default;

namespace Petabridge.Cmd.Host;

/// <summary>
///     Responsible for handling and routing incoming commands.
/// </summary>
internal sealed class AkkaCmdController : ReceiveActor
{
    /// <summary>
    /// Reverse map from palette child to palette name, kept in step with _commandHandlers so a
    /// terminated child can be found and removed by its reference.
    /// </summary>
    private readonly Dictionary<IActorRef, string> _commandActors = new();
    private readonly Dictionary<string, IActorRef> _commandHandlers = new();
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private readonly IReadOnlyDictionary<string, CommandPaletteHandler> _palettes;
    private readonly IActorRef _replyActor;
    /// <summary>
    /// Reverse map from sequencer child to session id, kept in step with _sessionHandlers for the
    /// same cleanup on Terminated.
    /// </summary>
    private readonly Dictionary<IActorRef, long> _sessionActors = new();
    private readonly Dictionary<long, IActorRef> _sessionHandlers = new();
    private readonly bool _isLocal;

    public AkkaCmdController(IActorRef replyActor, IReadOnlyDictionary<string, CommandPaletteHandler> palettes,
        bool isLocal)
    {
        _replyActor = replyActor;
        _palettes = palettes;
        _isLocal = isLocal;

        Receive<Command>(obj =>
        {
            // A module with no registered palette gets an error response; the session id falls
            // back to 0 when the command is not an InvokeCommand.
            if (_palettes.ContainsKey(obj.Module))
                try
                {
                    var paletteActor = CreateOrGetPaletteActor(obj.Module);

                    switch (obj)
                    {
                        case InvokeCommand invokeCommand:
                            // Each session gets its own sequencer so commands from one session
                            // reach the palette handler in order, while other sessions proceed
                            // independently. The command's palette actor goes as the sender, so
                            // one session can run commands of several modules.
                            CreateOrGetSessionActor(invokeCommand.SessionId, paletteActor).Tell(invokeCommand, paletteActor);
                            _log.Debug("Routing command [{0}] to session [{1}]",
                                invokeCommand.Command, invokeCommand.SessionId);
                            break;
                        default:
                            // Tell from inside an actor sends Self as sender, so the palette
                            // actor's replies come back here and reach the reply actor through the
                            // CommandResponse handler.
                            paletteActor.Tell(obj);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while creating or messaging the handlers becomes a fatal error
                    // response instead of crashing the controller.
                    _replyActor.Tell(new ErroredCommandResponse(
                        $"Fatal exception occurred while trying to process: [{obj.Module} {obj.Name}]." +
                        Environment.NewLine +
                        "Exception:" + ex.Message, true).WithSessionId((obj as InvokeCommand)?.SessionId ?? 0));
                }
            else
                _replyActor.Tell(
                    new ErroredCommandResponse($"Error: Unrecognized command [{obj.Module} {obj.Name}].", true)
                    .WithSessionId((obj as InvokeCommand)?.SessionId ?? 0));
        }, null);

        // Handler responses, plain or wrapped in NoLogEnvelope, are passed on unchanged to the
        // reply actor.
        Receive<CommandResponse>(rsp => { _replyActor.Tell(rsp); }, null);

        Receive<NoLogEnvelope<CommandResponse>>(response => { _replyActor.Tell(response); }, null);

        Receive<CloseSession>(close =>
        {
            // Stopping the sequencer is enough, because its Terminated message later clears both
            // session maps; unknown session ids are ignored.
            if (_sessionHandlers.TryGetValue(close.SessionId, out var actor))
                Context.Stop(actor);
        }, null);

        // This handler is registered before the general Terminated handler, so the reply actor's
        // termination is matched here first; stopping this controller also stops all of its
        // children.
        Receive<Terminated>(
            t => t.ActorRef.Equals(_replyActor),
            terminated => { Context.Stop(Self); });

        Receive<Terminated>(t =>
        {
            // Either kind of child may terminate, so both maps are checked, and a reference found
            // in neither is ignored.
            if (_commandActors.ContainsKey(t.ActorRef))
            {
                var handlerKey = _commandActors[t.ActorRef];
                _commandActors.Remove(t.ActorRef);
                _commandHandlers.Remove(handlerKey);
            }

            if (_sessionActors.ContainsKey(t.ActorRef))
            {
                var sessionId = _sessionActors[t.ActorRef];
                _log.Debug("Command session [{0}] closed.", sessionId);
                _sessionActors.Remove(t.ActorRef);
                _sessionHandlers.Remove(sessionId);
            }
        }, null);

        Receive<PbmClientProtocol.RequestPalettes>(_ =>
        {
            _replyActor.Tell(_palettes.Values.Select(x => x.Palette).ToList());
        });
        
        Receive<AkkaRemoteCmdController.GetEndpoint>(e =>
        {
            // A local client has no network endpoint, so it gets IPAddress.None with port 0;
            // otherwise the parent answers, and Forward keeps the original sender.
            if (_isLocal)
            {
                Sender.Tell(new IPEndPoint(IPAddress.None, 0));
                return;
            }
            Context.Parent.Forward(e);
        });
    }

    protected override void PreStart()
    {
        _ = Context.Watch(_replyActor);
        // Sends the reply actor a reference to this controller; the Watch above feeds the
        // Terminated case that stops it.
        _replyActor.Tell(new PbmClientProtocol.ClientOpen(Self));
    }

    private IActorRef CreateOrGetPaletteActor(string paletteName)
    {
        if (!_commandHandlers.ContainsKey(paletteName))
        {
            var handlerProps = _palettes[paletteName].HandlerProps;
            // The palette name is URI-escaped for use as the actor name; at most one child exists
            // per palette name.
            var child = Context.ActorOf(handlerProps, Uri.EscapeDataString(paletteName));
            _ = Context.Watch(child);
            _commandActors[child] = paletteName;
            _commandHandlers[paletteName] = child;
        }

        return _commandHandlers[paletteName];
    }

    private IActorRef CreateOrGetSessionActor(long sessionId, IActorRef paletteActor)
    {
        if (!_sessionHandlers.ContainsKey(sessionId))
        {
            // paletteActor is used only when the sequencer is first created; later calls for the
            // same session return the existing child unchanged.
            var child = Context.ActorOf(Props.Create(() => new SessionSequencer(paletteActor, _replyActor, sessionId)),
                $"session-{sessionId}");
            _ = Context.Watch(child);
            _sessionActors[child] = sessionId;
            _sessionHandlers[sessionId] = child;
        }

        return _sessionHandlers[sessionId];
    }
}
