/*
 * Supplies the WebCat API key from the global app settings. Settings changes only set a flag. The
 * next GetApiKeyAsync call then reads the key again, so the snapshot is read no more than once per
 * change. One lock guards the key and the flag, so a re-read and its flag reset happen together.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private string _apiKey;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Starts true so the first call reads the setting.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
                // Logs only when the value changes. For example, a first read of "" differs from
                // the initial null and logs "not set". A null read at first matches and logs
                // nothing.
                if (_apiKey != previousApiKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        // Ends the settings subscription, so later changes no longer set the refresh flag.
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            // Just marks the key stale; the read waits for the next GetApiKeyAsync call.
            _refreshApiKey = true;
        }
    }
}
