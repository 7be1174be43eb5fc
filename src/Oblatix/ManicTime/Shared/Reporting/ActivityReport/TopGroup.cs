namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// An activity group of a report with its total time.
/// </summary>
public record TopGroup(
    ReportGroupType ReportGroupType,
    string Key,
    string Name,
    string Color,
    bool HasIcon,
    TimeSpan TotalTime);
