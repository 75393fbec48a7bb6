using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Common.Util
{
    /// <summary>
    /// Helpers for <see cref="CommandResponse"/>.
    /// </summary>
    public static class CommandResponseExtensions
    {
        /// <summary>
        /// A copy of <paramref name="response"/> that carries <paramref name="sessionId"/>; an
        /// errored response stays errored.
        /// </summary>
        public static CommandResponse WithSessionId(this CommandResponse response, long sessionId)
        {
            var copy = response is ErroredCommandResponse
                ? new ErroredCommandResponse(response.Msg, response.Final)
                : new CommandResponse(response.Msg, response.Final);
            copy.SessionId = sessionId;
            return copy;
        }
    }
}
