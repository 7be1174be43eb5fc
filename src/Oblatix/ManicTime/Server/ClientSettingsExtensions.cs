/*
 * Keeps the global client settings under one key of the server settings, as a record whose Global
 * field holds JSON text. Reading returns a record with null Global when the key is missing.
 * DeserializeGlobal turns that text into a ClientSettingsDto with camel-case property names and
 * returns null when there is no text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The client settings as stored in the server settings: the global ones as one JSON text.
/// </summary>
public record StoredClientSettings(string? Global)
{
    /// <summary>
    /// DynamicSettings serializes with the same settings, so the sections it writes use the same
    /// camel-case names and omit null values.
    /// </summary>
    internal static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
    };

    public ClientSettingsDto? DeserializeGlobal() => Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global, JsonSettings);
}

public static class ClientSettingsExtensions
{
    private const string Key = "clientSettings";

    public static StoredClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot settings)
    {
        return settings.Get<StoredClientSettings>(Key) ?? new StoredClientSettings((string?)null);
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, StoredClientSettings clientSettings)
    {
        updater.Set(Key, clientSettings);
    }
}
