namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// Schema of a timeline's change log.
/// </summary>
public record ChangeLogSchema(ChangeLogSchemaType Type);

public record ChangeLogSchemaType(string Name);
