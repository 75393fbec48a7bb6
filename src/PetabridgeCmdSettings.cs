using System.Net;
using Akka.Configuration;
using Petabridge.Cmd.Util;

namespace Petabridge.Cmd.Host;

/// <summary>
/// Read-only view of the "petabridge.cmd" settings block, built once from the supplied config.
/// </summary>
public sealed class PetabridgeCmdSettings
{
    /// <summary>
    /// Create a new <see cref="PetabridgeCmdSettings"/> instance from a <see cref="Config"/> object.
    /// </summary>
    /// <param name="config">Akka's auto-loaded <see cref="Config"/> object.</param>
    public PetabridgeCmdSettings(Config config)
    {
        Config = config;
        Host = config.GetString("host", "0.0.0.0");
        Port = config.GetInt("port", 9110);
        // Host and port are joined before parsing, so an invalid host value fails here at
        // construction.
        Endpoint = EndpointParser.Parse($"{Host}:{Port}");
        LogPalettes = config.GetBoolean("log-palettes-on-startup", false);
    }

    public string Host { get; }

    public int Port { get; }

    public EndPoint Endpoint { get; }

    public bool LogPalettes { get; }

    public Config Config { get; }
}
