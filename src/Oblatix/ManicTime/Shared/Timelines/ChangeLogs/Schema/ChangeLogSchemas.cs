namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schemas whose entities carry legacy text data.
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Application = new(new("Applications"));
    public static readonly ChangeLogSchema Document = new(new("Documents"));
    public static readonly ChangeLogSchema ComputerUsage = new(new("ComputerUsage"));
    public static readonly ChangeLogSchema Tag = new(new("Tags"));
}
