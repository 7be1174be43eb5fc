/*
 * Sampling options read by ConfigureAppInsights; a null Percentage, or one outside 0 to 100,
 * leaves sampling off.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    
    public string[]? ExcludedTypes { get; set; }
    
    public string[]? ExcludedCategories { get; set; }
    
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
