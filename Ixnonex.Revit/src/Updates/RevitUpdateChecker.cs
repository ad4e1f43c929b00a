/*
 * Checks a remote JSON manifest for a newer plugin release and limits how often it does so with a
 * small state file under the user's local application data. CheckAsync is the entry point. It
 * returns early when checks are disabled or the last recorded check is younger than the configured
 * interval. Otherwise it downloads the manifest, parses it, validates it against the base URI,
 * current version and channel, and maps the outcome to an available, none or failed result. Every
 * outcome reached after the download begins is recorded through WriteState, and ShouldCheckByCache
 * reads that record on the next call; both catch their own errors, so the state file never makes a
 * check throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Compatibility;
using Ixnonex.Revit.Diagnostics;
using Newtonsoft.Json;

namespace Ixnonex.Revit.Updates;

internal sealed class RevitUpdateChecker
{
    /// <summary>
    /// The timeout covers the whole GET. When it is exceeded, HttpClient cancels the request and
    /// the resulting exception reaches the catch in CheckAsync, where it is recorded as a failed
    /// check under its type name.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);
    private readonly RevitPluginSettings _settings;

    internal RevitUpdateChecker(RevitPluginSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// force bypasses both the disabled setting and the interval. A forced check still writes
    /// state, so it restarts the interval for later unforced calls. Skipped calls, whether disabled
    /// or cache fresh, write nothing and leave the previous timestamp in place.
    /// </summary>
    internal async Task<RevitUpdateCheckResult> CheckAsync(bool force)
    {
        var started = Stopwatch.StartNew();
        var currentVersion = CurrentVersion;
        var manifestUri = _settings.UpdateManifestUri;
        var channel = _settings.UpdateChannelName;
        // Only scheme, host and port are logged, never the path or query.
        RevitLogger.Info(
            "[Revit.Update] check start; " +
            $"force={force}; " +
            $"currentVersion={currentVersion}; " +
            $"channel={channel}; " +
            $"manifestOrigin={manifestUri.GetLeftPart(UriPartial.Authority)}.");
        if (_settings.DisableUpdateChecks && !force)
        {
            RevitLogger.Info("[Revit.Update] check skipped; reason=disabled.");
            return RevitUpdateCheckResult.None("disabled", currentVersion, string.Empty);
        }

        // The interval is checked only when not forced. Every recorded outcome, including
        // failures, resets the timer, so a failed check also waits out the full interval.
        if (!force && !ShouldCheckByCache(_settings.UpdateCheckInterval))
        {
            RevitLogger.Debug("[Revit.Update] check skipped by cache interval.");
            return RevitUpdateCheckResult.None("cache_fresh", currentVersion, string.Empty);
        }

        // Any exception from the download, parsing or validation ends in the catch below. The
        // caller then sees only "network_or_io", while the state file keeps the exception's type
        // name.
        try
        {
            using var client = new HttpClient { Timeout = RequestTimeout };
            var json = await client.GetStringAsync(manifestUri).ConfigureAwait(false);
            // On a parse failure the manifest version is stored as empty, and the parser's own
            // reason goes both to the state file and to the result.
            if (!RevitUpdateManifest.TryParse(json, out var manifest, out var parseReason) || manifest is null)
            {
                WriteState(currentVersion, string.Empty, "failed", parseReason);
                return RevitUpdateCheckResult.Failed(parseReason, currentVersion);
            }

            var validation = manifest!.Validate(_settings.BaseUri, currentVersion, channel);
            if (!validation.IsValid)
            {
                // A manifest that parses but fails validation is recorded as "none", not "failed",
                // so it still starts a full interval.
                WriteState(currentVersion, manifest.Version, "none", validation.Reason);
                return RevitUpdateCheckResult.None(validation.Reason, currentVersion, manifest.Version);
            }

            // On success the state reason is "ok", and the validation result is handed to the
            // caller together with the manifest.
            WriteState(currentVersion, manifest.Version, "available", "ok");
            RevitLogger.Info(
                "[Revit.Update] check complete; " +
                $"status=available; currentVersion={currentVersion}; manifestVersion={manifest.Version}; durationMs={started.ElapsedMilliseconds}.");
            return RevitUpdateCheckResult.Available(currentVersion, manifest, validation);
        }
        catch (Exception ex)
        {
            RevitLogger.Warn(
                "[Revit.Update] check failed; " +
                $"reason=network_or_io; currentVersion={currentVersion}; durationMs={started.ElapsedMilliseconds}; errorType={ex.GetType().Name}.");
            WriteState(currentVersion, string.Empty, "failed", ex.GetType().Name);
            return RevitUpdateCheckResult.Failed("network_or_io", currentVersion);
        }
    }

    internal static string CurrentVersion
    {
        get
        {
            var value = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // With no informational version attribute, "0.0.0-dev" is compared against the
            // manifest.
            return string.IsNullOrWhiteSpace(value) ? "0.0.0-dev" : value.Trim();
        }
    }

    /// <summary>
    /// Returns true when a check is due. A missing file on first run, an unreadable file and
    /// malformed JSON all lead to true, either directly or through the catch, so a broken state
    /// file cannot suppress checks.
    /// </summary>
    private static bool ShouldCheckByCache(TimeSpan interval)
    {
        try
        {
            var path = StateFilePath;
            if (!File.Exists(path))
            {
                return true;
            }

            var json = File.ReadAllText(path);
            var state = JsonConvert.DeserializeObject<RevitUpdateState>(json);
            // A missing or unparsable timestamp deserializes to default and counts as never
            // checked.
            if (state is null || state.CheckedAtUtc == default)
            {
                return true;
            }

            // The check is due once the interval has fully elapsed. With a 24h interval, a state
            // written 23h ago skips and one written 24h ago checks. A zero or negative interval
            // always checks.
            return DateTimeOffset.UtcNow - state.CheckedAtUtc >= interval;
        }
        catch (Exception ex)
        {
            RevitLogger.Warn($"[Revit.Update] cache read failed; reason={ex.GetType().Name}.");
            return true;
        }
    }

    /// <summary>
    /// Overwrites the whole file, so only the latest outcome is kept. Write errors are logged and
    /// swallowed. If the file can never be written, ShouldCheckByCache keeps finding no file and
    /// every unforced call checks again.
    /// </summary>
    private static void WriteState(string currentVersion, string manifestVersion, string status, string reason)
    {
        try
        {
            var path = StateFilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var state = new RevitUpdateState
            {
                CheckedAtUtc = DateTimeOffset.UtcNow,
                CurrentVersion = currentVersion,
                ManifestVersion = manifestVersion,
                Status = status,
                Reason = reason
            };
            File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented) + Environment.NewLine, Encoding.UTF8);
            RevitLogger.Debug($"[Revit.Update] cache state written; status={status}; reason={reason}.");
        }
        catch (Exception ex)
        {
            RevitLogger.Warn($"[Revit.Update] cache state write failed; reason={ex.GetType().Name}.");
        }
    }

    /// <summary>
    /// Resolved on every access, per user, under the local application data folder rather than a
    /// roaming one.
    /// </summary>
    private static string StateFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnonex", "Revit", "updates", "state.json");

    /// <summary>
    /// Holds the JSON written by WriteState and read by ShouldCheckByCache. Of these fields, this
    /// class reads back only CheckedAtUtc. Status here is one of "available", "none" or "failed".
    /// </summary>
    private sealed class RevitUpdateState
    {
        [JsonProperty("checkedAtUtc")]
        public DateTimeOffset CheckedAtUtc { get; set; }

        [JsonProperty("currentVersion")]
        public string CurrentVersion { get; set; } = string.Empty;

        [JsonProperty("manifestVersion")]
        public string ManifestVersion { get; set; } = string.Empty;

        [JsonProperty("status")]
        public string Status { get; set; } = string.Empty;

        [JsonProperty("reason")]
        public string Reason { get; set; } = string.Empty;
    }
}
