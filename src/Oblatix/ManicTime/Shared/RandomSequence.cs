using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A position in a sequence of changes, as clients send it back to ask for what came after.
/// </summary>
public record RandomSequence(long Value)
{
    public string Format() => Value.ToString(CultureInfo.InvariantCulture);
}
