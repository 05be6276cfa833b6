/*
 * Reads the WebCat API key from the global app settings and keeps it until a settings change marks
 * it stale. A subscription made in the constructor sets a refresh flag on every change. The next
 * GetApiKeyAsync then rereads the snapshot under the same lock and logs only when the value
 * differs from the previous one. Dispose ends the subscription.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
        private readonly IDisposable _appSettingsSubscription;

        private string _apiKey;
        private readonly object _syncRoot = new ();
        /// <summary>
        /// Starts true so the first request reads the setting.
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
                    _apiKey = _appSettings.GetSnapshot()
                        .Get<string>("automaticCategoryAssignment.apiKey");

                    if (_apiKey != previousApiKey)
                    {
                        // Only the empty string counts as unset; any other new value, null
                        // included, logs the set message.
                        _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                    }

                    _refreshApiKey = false;
                }

                // Returns the cached value as an already completed task, so callers do not wait on
                // any I/O.
                return Task.FromResult(_apiKey);
            }
        }

        public void Dispose()
        {
            _appSettingsSubscription.Dispose();            
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot _)
        {
            lock (_syncRoot)
            {
                // Only the flag changes here, and the snapshot is read lazily on the next key
                // request, so several changes in a row cause a single reread.
                _refreshApiKey = true;
            }
        }
    }
