/*
 * Sets up Application Insights sampling from the bound AppInsightsSamplingSettings. Sampling is
 * turned on only when Percentage lies between 0 and 100. If excluded categories or a severity
 * threshold are set, an ExtendedSamplingTelemetryProcessor is placed in the chain ahead of the
 * sampling processor, so it marks matching items with 100 percent before sampling runs. The chain
 * is then built, and the settings are logged as JSON.
 */
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage, or a value such as 150 or -1, fails this pattern and leaves the
            // default telemetry chain as it was.
            if (
                settings.Percentage is >= 0 and <= 100
            )
            {
                var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>();
                var builder = configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
                if (settings.ExcludedCategories != null
                    || settings.ExcludedMinSeverityLevel.HasValue
                )
                {
                    // Processors run in the order they are added, so this one sees each item
                    // before the sampling processor added below.
                    builder.Use(
                        a => new ExtendedSamplingTelemetryProcessor(
                            a,
                            settings.ExcludedCategories,
                            settings.ExcludedMinSeverityLevel
                        )
                    );
                }

                // UseSampling takes excluded types as one semicolon-separated string, for example
                // "Event;Exception".
                var excludedTypes = settings.ExcludedTypes == null
                    ? null
                    : string.Join(";", settings.ExcludedTypes);

                builder.UseSampling(settings.Percentage.Value, excludedTypes);
                // Build puts the processors added above into the sink's chain; without this call
                // they have no effect.
                builder.Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(
                    typeof(AppInsightsConfigurationExtensions).FullName
                );
                logger.LogInformation(
                    "Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
