/*
 * Sets SamplingPercentage to 100 on items that support sampling and are either traces at or above
 * a severity threshold or have a CategoryName property that starts with a configured prefix. Every
 * item, marked or not, is then passed to the next processor. Items are neither dropped nor
 * reordered.
 */
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor(
    ITelemetryProcessor next,
    string[]? excludedCategories,
    SeverityLevel? excludedMinSeverityLevel) : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next = next ?? throw new ArgumentNullException(nameof(next));
    private readonly string[]? _excludedCategories = excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel = excludedMinSeverityLevel;

    public void Process(ITelemetry telemetry)
    {
        // Items that do not implement ISupportSampling pass through unchanged; the category is
        // tested only when the severity test fails.
        if (telemetry is ISupportSampling sa
            && (
                IsExcludedSeverityLevel(telemetry)
                || IsExcludedCategory(telemetry)
            )
        )
        {
            sa.SamplingPercentage = 100;
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        // Only TraceTelemetry with a SeverityLevel set can match. With a threshold of Warning,
        // Warning, Error and Critical match, but Information does not.
        if (_excludedMinSeverityLevel.HasValue
            && telemetry
                is TraceTelemetry
                {
                    SeverityLevel: not null
                } te
            && te.SeverityLevel.GetValueOrDefault() >= _excludedMinSeverityLevel.GetValueOrDefault()
        )
        {
            return true;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // Categories match by case-insensitive prefix, so "Oblatix" also keeps
        // "Oblatix.ManicTime.Api".
        if (_excludedCategories?.Any() == true
            && telemetry is ISupportProperties st && st.Properties.TryGetValue("CategoryName", out var categoryName)
            && !string.IsNullOrWhiteSpace(categoryName))
            return _excludedCategories.Any(
                c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));

        return false;
    }
}
