/*
 * At startup, reads AppInsightsSamplingSettings from options. When a percentage from 0 to 100 is
 * set, it extends the default telemetry sink's processor chain with fixed-rate sampling. If
 * excluded categories or a minimum severity are set, an ExtendedSamplingTelemetryProcessor is
 * placed before the sampler, so matching items reach it already marked at 100 percent. The
 * settings in effect are then logged as JSON.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        /// <summary>
        /// Uses static sampling instead of AppInsights internal Adaptive sampling for telemetry data.
        /// </summary>
        public static IApplicationBuilder ConfigureAppInsights(
            this IApplicationBuilder app)
        {
            AppInsightsSamplingSettings samplingSettings =
                app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage fails this pattern and leaves sampling unconfigured. For example,
            // 25 sets 25 percent sampling, while 150 or -1 leaves the chain untouched.
            if (samplingSettings.Percentage is >= 0 and <= 100)
            {
                TelemetryProcessorChainBuilder builder =
                    app.ApplicationServices
                        .GetService<TelemetryConfiguration>()
                        .DefaultTelemetrySink.TelemetryProcessorChainBuilder;

                // The custom processor is added only when it has a rule to check. Because it is
                // added before UseSampling, it sees each item first.
                if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel.HasValue)
                {
                    builder.Use(next =>
                        new ExtendedSamplingTelemetryProcessor(
                            next,
                            samplingSettings.ExcludedCategories,
                            samplingSettings.ExcludedMinSeverityLevel));
                }

                // These types go to the sampler's excluded-types argument, a list separated by ';',
                // so they are never sampled.
                string? excludedTypes = samplingSettings.ExcludedTypes == null
                    ? null
                    : string.Join(";", samplingSettings.ExcludedTypes);

                // Percentage is non-null here because the range pattern above matched. The third
                // argument, the included types, is null. Build then installs the assembled chain
                // on the sink.
                builder
                    .UseSampling((double)samplingSettings.Percentage!, excludedTypes, null)
                    .Build();

                app.ApplicationServices.GetService<ILoggerFactory>()
                    .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName)
                    .LogInformation(@"Sampling enabled: " + samplingSettings.ToJson());
            }

            return app;
        }
    }

    /// <summary>
    /// Bound from configuration through IOptions. A null property turns off the feature it
    /// controls.
    /// </summary>
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }
        public string[] ExcludedTypes { get; set; }
        /// <summary>
        /// Prefixes matched, ignoring case, against an item's CategoryName property.
        /// </summary>
        public string[] ExcludedCategories { get; set; }
        /// <summary>
        /// Trace items at or above this level are marked at 100 percent.
        /// </summary>
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
