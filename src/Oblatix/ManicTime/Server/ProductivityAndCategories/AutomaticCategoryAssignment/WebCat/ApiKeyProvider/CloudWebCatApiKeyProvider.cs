#nullable enable
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Reads the key from global settings on first use and again after any settings change, so callers
/// never see a value older than the last change notification.
/// </summary>
public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private string? _apiKey;
    private readonly object _syncRoot = new();
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            // A settings change only raises this flag, so the settings snapshot is read on demand
            // under the lock.
            if (_refreshApiKey)
            {
                var oldApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
                
                // Logs only when the value actually differs, so a repeated notification does not
                // log again.
                if (_apiKey != oldApiKey)
                {
                    _logger.LogInformation(_apiKey == ""
                        ? "WebCat API key is not set"
                        : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }
            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            // Sets the flag only; the next GetApiKeyAsync call does the reread.
            _refreshApiKey = true;
        }
    }
}
