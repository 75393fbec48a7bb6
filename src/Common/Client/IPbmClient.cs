using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Common.Client
{
    /// <summary>
    /// A client of the command host.
    /// </summary>
    public interface IPbmClient
    {
        /// <summary>
        /// Runs <paramref name="command"/> in a new session and yields its responses up to and
        /// including the final one. Cancelling closes the session and ends the sequence.
        /// </summary>
        IAsyncEnumerable<CommandResponse> RunCommand(Command command, CancellationToken token = default);
    }
}
