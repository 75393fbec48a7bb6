// Stand-in for the marker interfaces of an outside actor-tracing library that can't be had here.
// The command host's actors only declare them, to opt out of tracing; nothing in this project
// reads them, so they stay empty.
namespace Phobos.Actor.Common
{
    /// <summary>
    /// Marks an actor whose messages are never instrumented.
    /// </summary>
    public interface INeverInstrumented
    {
    }

    /// <summary>
    /// Marks an actor that is never traced.
    /// </summary>
    public interface INeverTrace
    {
    }

    /// <summary>
    /// Marks an actor that is never monitored.
    /// </summary>
    public interface INeverMonitor
    {
    }
}
