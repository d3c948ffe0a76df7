using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times a piece of work as a trace activity while something listens (telemetry); otherwise gives
/// null, which a using statement accepts.
/// </summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Oblatix.ManicTime.Server");

    public static IDisposable Task([CallerMemberName] string name = null) => Source.StartActivity(name);
}
