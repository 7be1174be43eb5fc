namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// The kind of an activity group; its values come from the report data, none is named in this source.
/// </summary>
public enum ReportGroupType
{
}

public static class ReportGroupTypeExtensions
{
    public static int ToIntValue(this ReportGroupType reportGroupType)
    {
        return (int)reportGroupType;
    }
}
