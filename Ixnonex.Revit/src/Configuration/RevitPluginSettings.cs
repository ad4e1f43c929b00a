/*
 * Holds the user's plugin settings, read with Newtonsoft.Json from a settings.json file in the
 * user's local application data folder. Each stored value is a plain property mapped to a
 * camelCase JSON key, and a set of [JsonIgnore] getters validates, clamps or derives values from
 * them. Load returns a fresh default instance when the file is missing, holds JSON null, has a
 * blank baseUrl, or throws while being read. UpdateManifestUri and Origin are both built on
 * BaseUri. Clamping happens on every read and does not change the stored value, so each read of an
 * out-of-range value logs the warning again.
 */
using System;
using System.IO;
using Ixnonex.Revit.Diagnostics;
using Newtonsoft.Json;

namespace Ixnonex.Revit.Configuration;

/// <summary>
/// User-scoped settings for the plugin: portal base URL, instance heartbeat
/// interval and update-check options.
/// </summary>
internal sealed class RevitPluginSettings
{
    /// <summary>
    /// Serves both as the initial value of BaseUrl and as the fallback in BaseUri, so a missing
    /// baseUrl and an invalid one both resolve to this host.
    /// </summary>
    public const string DefaultBaseUrl = "https://portal.example";

    [JsonProperty("baseUrl")]
    public string BaseUrl { get; set; } = DefaultBaseUrl;

    [JsonProperty("pluginVersion")]
    public string PluginVersion { get; set; } = string.Empty;

    [JsonProperty("instanceHeartbeatIntervalSeconds")]
    public int InstanceHeartbeatIntervalSeconds { get; set; } = 45;

    [JsonProperty("updateChannel")]
    public string UpdateChannel { get; set; } = "stable";

    [JsonProperty("updateManifestUrl")]
    public string UpdateManifestUrl { get; set; } = string.Empty;

    [JsonProperty("updateCheckIntervalHours")]
    public int UpdateCheckIntervalHours { get; set; } = 24;

    [JsonProperty("disableUpdateChecks")]
    public bool DisableUpdateChecks { get; set; }

    [JsonIgnore]
    public Uri BaseUri
    {
        get
        {
            // Relative or unparsable strings fail TryCreate with UriKind.Absolute. Nothing is
            // cached, so the warning below repeats on every access.
            if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri))
            {
                return uri;
            }

            RevitLogger.Warn($"[Revit.Settings] Invalid baseUrl '{BaseUrl}'; falling back to default '{DefaultBaseUrl}'.");
            return new Uri(DefaultBaseUrl, UriKind.Absolute);
        }
    }

    [JsonIgnore]
    public TimeSpan InstanceHeartbeatInterval
    {
        get
        {
            // The value is clamped to 15–300 seconds: 5 becomes 15 s, 600 becomes 300 s, and the
            // default 45 passes through unchanged.
            var seconds = InstanceHeartbeatIntervalSeconds;
            if (seconds < 15)
            {
                RevitLogger.Warn("[Revit.Settings] instanceHeartbeatIntervalSeconds below 15; using 15.");
                seconds = 15;
            }
            else if (seconds > 300)
            {
                RevitLogger.Warn("[Revit.Settings] instanceHeartbeatIntervalSeconds above 300; using 300.");
                seconds = 300;
            }

            return TimeSpan.FromSeconds(seconds);
        }
    }

    [JsonIgnore]
    public TimeSpan UpdateCheckInterval
    {
        get
        {
            // The value is clamped to 1–168 hours, which is 7 × 24, one week. For example, 0
            // becomes 1 h and 500 becomes 168 h.
            var hours = UpdateCheckIntervalHours;
            if (hours < 1)
            {
                RevitLogger.Warn("[Revit.Update] updateCheckIntervalHours below 1; using 1.");
                hours = 1;
            }
            else if (hours > 168)
            {
                RevitLogger.Warn("[Revit.Update] updateCheckIntervalHours above 168; using 168.");
                hours = 168;
            }

            return TimeSpan.FromHours(hours);
        }
    }

    [JsonIgnore]
    public Uri UpdateManifestUri
    {
        get
        {
            // An explicit URL is used only if it is non-blank, absolute after trimming, and uses
            // the http or https scheme. Any other scheme, such as file, falls through to the
            // derived default.
            if (!string.IsNullOrWhiteSpace(UpdateManifestUrl) && Uri.TryCreate(UpdateManifestUrl.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return uri;
            }

            return new Uri(BaseUri, "/payload/revit/" + Uri.EscapeDataString(UpdateChannelName) + "/latest.json");
        }
    }

    [JsonIgnore]
    public string UpdateChannelName => string.IsNullOrWhiteSpace(UpdateChannel) ? "stable" : UpdateChannel.Trim();

    [JsonIgnore]
    public string Origin
    {
        get
        {
            var uri = BaseUri;
            return uri.IsDefaultPort
                ? uri.Scheme + "://" + uri.Host
                : uri.Scheme + "://" + uri.Host + ":" + uri.Port;
        }
    }

    /// <summary>
    /// Absolute path to the plugin's own settings.json under
    /// LocalApplicationData\Ixnonex\Revit\.
    /// </summary>
    internal static string SettingsFilePath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "Ixnonex", "Revit", "settings.json");
        }
    }

    /// <summary>
    /// Reads <see cref="SettingsFilePath"/>. A missing or malformed file falls
    /// back to the default settings.
    /// </summary>
    internal static RevitPluginSettings Load()
    {
        var path = SettingsFilePath;

        try
        {
            if (!File.Exists(path))
            {
                RevitLogger.Warn($"[Revit.Settings] settings.json not found at {path}; using default baseUrl '{DefaultBaseUrl}'.");
                return new RevitPluginSettings();
            }

            var json = File.ReadAllText(path);
            var settings = JsonConvert.DeserializeObject<RevitPluginSettings>(json);
            // The whole file is rejected only when it deserializes to null (the JSON literal null)
            // or baseUrl is blank. A file without a baseUrl key keeps the default from the
            // initializer and passes. An explicit null or blank baseUrl discards every other value
            // in the file.
            if (settings is null || string.IsNullOrWhiteSpace(settings.BaseUrl))
            {
                RevitLogger.Warn("[Revit.Settings] settings.json at " + path + " is empty/invalid; using default baseUrl.");
                return new RevitPluginSettings();
            }

            return settings;
        }
        catch (Exception ex)
        {
            // Plugin never fails because of settings — fall back to defaults.
            RevitLogger.Error("[Revit.Settings] Failed to read settings.json at " + path + "; using default baseUrl.", ex);
            return new RevitPluginSettings();
        }
    }
}
