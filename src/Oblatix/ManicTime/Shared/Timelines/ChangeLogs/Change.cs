namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change log entry, as far as it names the entity it created or changed.
/// </summary>
public record Change(int EntityId);
