namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Settings used to bootstrap Petabridge.Cmd
    /// </summary>
    public sealed class PetabridgeCmdOptions
    {
        public string Host { get; set; }
        /// <summary>
        /// Nullable, so an unset port can be told apart from any given value.
        /// </summary>
        public int? Port { get; set; }
    }
}
