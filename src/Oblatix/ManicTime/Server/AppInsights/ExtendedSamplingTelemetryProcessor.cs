/*
 * Telemetry processor that passes every item on to the next one. First it sets the sampling
 * percentage to 100 on sampleable items that are traces at or above a configured severity, or
 * whose CategoryName starts with a configured prefix. Items matching neither rule, or not
 * supporting sampling, pass through unchanged.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(
            ITelemetryProcessor next,
            string[] excludedCategories,
            SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling telemetrySampling)
            {
                // Either rule alone is enough. Items that do not implement ISupportSampling are
                // never changed.
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                    telemetrySampling.SamplingPercentage = 100D;
            }

            // Every item is forwarded, including marked ones, so this processor never drops
            // telemetry.
            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue && telemetry is TraceTelemetry traceTelemetry)
            {
                // Compares by enum order. With Warning configured, Warning, Error and Critical
                // traces match, but Information does not. A trace with no level never matches.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if (_excludedCategories?.Any() == true &&
                telemetry is ISupportProperties telemetryWithProperties &&
                telemetryWithProperties.Properties.TryGetValue("CategoryName", out string categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName))
            {
                // Prefix match ignoring case: the prefix 'Microsoft.' matches the category
                // 'microsoft.AspNetCore.Hosting'. A null or empty list, or a missing or blank
                // category, never matches.
                return _excludedCategories.Any(x => categoryName.StartsWith(x, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }
    }
}
