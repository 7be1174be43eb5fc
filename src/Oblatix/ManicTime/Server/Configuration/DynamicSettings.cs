using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// A JSON object of settings whose sections are replaced one by one.
/// </summary>
public class DynamicSettings
{
    private readonly JObject _values;

    public DynamicSettings(string? json)
    {
        _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
    }

    public DynamicSettings Update(string name, object value)
    {
        _values[name.ToCamelCase()] = JToken.FromObject(value, JsonSerializer.Create(StoredClientSettings.JsonSettings));
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
