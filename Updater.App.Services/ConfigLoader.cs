using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Updater.Shared.Models;
using Updater.Shared.Net;

namespace Updater.App.Services;

// ConfigLoader fetches UpdateConfig.json via raw HttpClient
// (NO ManifestVerifier, NO ManifestLoader -- anti-recursion).
// Config trust comes from TLS alone; this is the fail-safe door when the launcher is being updated.
//
// Cached for the lifetime of the instance (singleton expected at orchestrator level).
public sealed class ConfigLoader
{
    // UPDATER_CONFIG_URL points the launcher at another update server; it is read once, at first use.
    public static readonly string ConfigUrl = Environment.GetEnvironmentVariable("UPDATER_CONFIG_URL")
        ?? "https://upd.alveto.example/download/updater/UpdateConfig.json";

    // Public key lives HERE ONLY, in code, compiled into the launcher. Never overridable by config.
    public static readonly byte[] HardcodedPublicKey = Convert.FromBase64String("VgyVWRsnE//t5j36sw7SaPhBLOl2XIjWPKnFYPs00Mk=");

    private UpdateConfig? _cached;

    public ConfigLoader() { }

    // Derive the manifest URL solely from the config URL's parent directory -- never from the config body.
    public static string DeriveManifestUrl(string configUrl)
    {
        if (!Uri.TryCreate(configUrl, UriKind.Absolute, out var cfgUri))
        {
            throw new InvalidOperationException($"Invalid config URL: '{configUrl}'.");
        }
        // Relative resolution replaces the last path segment, so
        // ".../download/updater/UpdateConfig.json" becomes ".../download/updater/manifest.json". A
        // config URL ending in "/" would keep the whole path.
        return new Uri(cfgUri, "manifest.json").ToString();
    }

    private static UpdateConfig ParseAndValidate(string json)
    {
        UpdateConfig? cfg;
        try
        {
            cfg = JsonSerializer.Deserialize<UpdateConfig>(json, ManifestCanonicalizer.Options);
        }
        catch (Exception ex)
        {
            // Any deserializer failure is rewrapped as InvalidDataException so callers see one
            // exception type for bad content.
            throw new InvalidDataException("UpdateConfig.json is not valid JSON.", ex);
        }

        if (cfg is null)
        {
            throw new InvalidDataException("UpdateConfig.json deserialized to null.");
        }
        if (string.IsNullOrWhiteSpace(cfg.GameStartPathEng))
        {
            throw new InvalidDataException("UpdateConfig.game_start_path_eng is empty or whitespace.");
        }
        if (string.IsNullOrWhiteSpace(cfg.GameStartPathRu))
        {
            throw new InvalidDataException("UpdateConfig.game_start_path_ru is empty or whitespace.");
        }
        // The comparison ignores case, so "A" and "a" count as equal and are rejected.
        if (string.Equals(cfg.Current, cfg.Last, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"UpdateConfig.current and last must differ, got both '{cfg.Current}'.");
        }
        return cfg;
    }

    // Fetch with 3 attempts on HttpRequestException or TaskCanceledException (timeout).
    // Do NOT use ManifestLoader-style "3 mirrors" here -- config is single-source anti-recursion fail-safe.
    public async Task<UpdateConfig> LoadAsync(HttpClient http, CancellationToken ct = default)
    {
        if (_cached is not null)
        {
            return _cached;
        }
        // The result is cached only after a successful load; a failed load throws and leaves the
        // cache empty, so the next call fetches again. Two concurrent first calls can both fetch.
        _cached = await LoadWithRetryAsync(http, ct, maxRetries: 3).ConfigureAwait(false);
        return _cached;
    }

    private static async Task<UpdateConfig> LoadWithRetryAsync(HttpClient http, CancellationToken ct, int maxRetries = 3)
    {
        Exception? lastException = null;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                var json = await http.GetStringAsync(ConfigUrl, ct).ConfigureAwait(false);
                return ParseAndValidate(json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                lastException = ex;
                // Wait before retry, unless this is the last attempt
                if (attempt < maxRetries)
                {
                    // Backoff doubles per attempt: 2 s after the first failure, 4 s after the
                    // second, and none after the last. Cancelling ct during the delay throws out
                    // of the loop instead of retrying.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct).ConfigureAwait(false);
                }
            }
        }

        // lastException is non-null here whenever maxRetries is at least 1; with 0 the loop never
        // runs and the message ends empty.
        throw new HttpRequestException($"UpdateConfig.json fetch failed after {maxRetries} attempts: {lastException?.Message}", lastException);
    }
}
