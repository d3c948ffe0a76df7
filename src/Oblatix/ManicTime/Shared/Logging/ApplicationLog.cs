using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The log of code that has no logger of its own: standard output and standard error.
/// </summary>
public static class ApplicationLog
{
    public static void WriteInfo(string message) => Console.WriteLine("info: " + message);

    public static void WriteError(Exception ex) => Console.Error.WriteLine("error: " + ex);
}

public static class LoggingExtensions
{
    public static void Warning(this ILogger logger, Exception ex, string message) => logger.LogWarning(ex, "{Message}", message);
}
