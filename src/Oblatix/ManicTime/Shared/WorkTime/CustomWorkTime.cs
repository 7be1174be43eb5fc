namespace Oblatix.ManicTime.Shared.WorkTime;

/// <summary>
/// A work time week that applies to the listed users instead of the default one.
/// </summary>
public record CustomWorkTime(string Name, int?[] ManicTimeUsers, double[] HoursPerDay);
