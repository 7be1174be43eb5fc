using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// JSON options of UI requests and their responses: camelCase property names.
/// </summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>
    /// As <see cref="Default"/>, on one line (for NDJSON streams).
    /// </summary>
    public static readonly JsonSerializerOptions DefaultNotIndented = new(Default)
    {
        WriteIndented = false,
    };
}
