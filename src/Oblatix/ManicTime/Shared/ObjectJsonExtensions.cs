using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class ObjectJsonExtensions
{
    /// <summary>
    /// The value as JSON text, for log lines.
    /// </summary>
    public static string ToJson(this object? value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
