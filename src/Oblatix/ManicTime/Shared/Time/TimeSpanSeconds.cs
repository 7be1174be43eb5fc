using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration carried as its number of seconds.
/// </summary>
[JsonConverter(typeof(Converter))]
public readonly record struct TimeSpanSeconds(double Seconds)
{
    public static implicit operator TimeSpanSeconds(TimeSpan value) => new(value.TotalSeconds);

    /// <summary>
    /// Writes and reads the duration as the number of seconds itself.
    /// </summary>
    private sealed class Converter : JsonConverter<TimeSpanSeconds>
    {
        public override TimeSpanSeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => new(reader.GetDouble());

        public override void Write(Utf8JsonWriter writer, TimeSpanSeconds value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value.Seconds);
    }
}
