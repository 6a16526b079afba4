using Torritix.Client.Framework.Common;

namespace LoggingExtensions;

/// <summary>
/// Level markers for a chained entry (`_log.Error_().Trace_(details)`). They take no argument, so calls with a
/// message (`Warning_("x")`) keep binding to LogExtensions.
/// </summary>
public static class LevelMarkerExtensions
{
    /// <summary>
    /// Logs a fixed line and returns the same log, so the chained call writes the detail as a
    /// separate entry.
    /// </summary>
    public static ILog Error_(this ILog log)
    {
        log.Error("Error from [DTPSHIM]");
        return log;
    }

    public static ILog Warning_(this ILog log)
    {
        log.Warning("Warning from [DTPSHIM]");
        return log;
    }
}
