namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration carried as its number of seconds.
/// </summary>
public readonly record struct TimeSpanSeconds(double Seconds)
{
    public static implicit operator TimeSpanSeconds(TimeSpan value) => new(value.TotalSeconds);
}
