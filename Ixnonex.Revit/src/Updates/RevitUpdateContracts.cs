/*
 * Describes an update manifest read from JSON, plus the result objects the update flow passes
 * between its steps. TryParse turns the text into a manifest and reports "empty_manifest" or
 * "invalid_json" instead of throwing. Validate then checks, in a fixed order, the version format,
 * the channel, the minimum supported version, whether the offer is newer, and each artifact's hash
 * format and URL. It stops at the first failure and returns a short reason code. Artifact URLs
 * must resolve to the base URI's scheme, host and port. A passing manifest yields the resolved
 * installer URI and one URI per Revit year.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ixnonex.Revit.Diagnostics;

namespace Ixnonex.Revit.Updates;

internal sealed class RevitUpdateManifest
{
    /// <summary>
    /// Accepts "major.minor.patch" with an optional suffix after '-' or '+', for example "1.4.2" or
    /// "1.4.2-rc.1"; IsValidVersion trims whitespace before matching.
    /// </summary>
    private static readonly Regex VersionPattern = new("^\\d+\\.\\d+\\.\\d+(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Exactly 64 hexadecimal characters in either case, the length of a hex-encoded SHA-256
    /// digest.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[a-fA-F0-9]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Package keys must be one of these year strings, matched ordinally, so " 2024" or "FY2024"
    /// fails.
    /// </summary>
    private static readonly HashSet<string> SupportedRevitYears = new(StringComparer.Ordinal)
    {
        "2021",
        "2022",
        "2023",
        "2024",
        "2025",
        "2026",
        "2027"
    };

    [JsonProperty("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("minSupportedVersion")]
    public string MinSupportedVersion { get; set; } = string.Empty;

    [JsonProperty("releasedAt")]
    public DateTimeOffset ReleasedAt { get; set; }

    [JsonProperty("critical")]
    public bool Critical { get; set; }

    [JsonProperty("notes")]
    public string Notes { get; set; } = string.Empty;

    [JsonProperty("installer")]
    public RevitUpdateArtifact? Installer { get; set; }

    /// <summary>
    /// Keys are Revit year strings, checked against SupportedRevitYears in Validate.
    /// </summary>
    [JsonProperty("packages")]
    public Dictionary<string, RevitUpdateArtifact> Packages { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The JSON literal "null" deserializes to a null manifest and gives "empty_manifest"; any
    /// exception gives "invalid_json", with manifest left null.
    /// </summary>
    internal static bool TryParse(string json, out RevitUpdateManifest? manifest, out string reason)
    {
        manifest = null;
        reason = string.Empty;
        try
        {
            manifest = JsonConvert.DeserializeObject<RevitUpdateManifest>(json);
            if (manifest == null)
            {
                reason = "empty_manifest";
                return false;
            }

            RevitLogger.Debug($"[Revit.Update] Manifest parsed; channel={Safe(manifest.Channel)}; version={Safe(manifest.Version)}; packageCount={manifest.Packages.Count}.");
            return true;
        }
        catch (Exception ex)
        {
            reason = "invalid_json";
            RevitLogger.Warn($"[Revit.Update] Manifest JSON parse failed; reason=invalid_json; message={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns on the first failing check. currentVersion is never format-checked itself;
    /// ParseVersionCore reads its unparsable parts as zero.
    /// </summary>
    internal RevitUpdateValidationResult Validate(Uri baseUri, string currentVersion, string expectedChannel)
    {
        RevitLogger.Debug($"[Revit.Update] Manifest validation started; channel={Safe(Channel)}; version={Safe(Version)}; expectedChannel={Safe(expectedChannel)}; currentVersion={Safe(currentVersion)}; packageCount={Packages.Count}.");
        if (!IsValidVersion(Version))
        {
            return Invalid("invalid_version");
        }

        // Compared case-insensitively, so a manifest channel "Stable" matches an expected
        // "stable".
        if (!string.Equals(Channel, expectedChannel, StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("channel_mismatch");
        }

        if (!string.IsNullOrWhiteSpace(MinSupportedVersion) && !IsValidVersion(MinSupportedVersion))
        {
            return Invalid("invalid_min_supported_version");
        }

        // Example: current "1.2.0" against minimum "1.3.0" compares negative, so the update is
        // refused as current_version_unsupported.
        if (!string.IsNullOrWhiteSpace(MinSupportedVersion)
            && CompareVersions(currentVersion, MinSupportedVersion) < 0)
        {
            return Invalid("current_version_unsupported");
        }

        // Equal versions are rejected as well. Example: manifest "1.2.0-beta" against current
        // "1.2.0" gives -1, because the release outranks its prerelease, so the result is
        // not_newer.
        if (CompareVersions(Version, currentVersion) <= 0)
        {
            return Invalid("not_newer");
        }

        if (Installer == null)
        {
            return Invalid("missing_installer");
        }

        if (!Installer.Validate(baseUri, out var installerUri, out var installerReason))
        {
            // The artifact's reason is prefixed, giving codes such as "installer_origin_mismatch"
            // or "installer_invalid_sha256".
            return Invalid($"installer_{installerReason}");
        }

        var packageUris = new Dictionary<string, Uri>(StringComparer.Ordinal);
        // An empty package map passes this loop and produces an empty URI map.
        foreach (var package in Packages)
        {
            if (!SupportedRevitYears.Contains(package.Key))
            {
                return Invalid("unsupported_year");
            }

            if (package.Value == null)
            {
                return Invalid("missing_package");
            }

            if (!package.Value.Validate(baseUri, out var packageUri, out var packageReason))
            {
                return Invalid($"package_{packageReason}");
            }

            // Validate returned true just above, so the resolved URI is set here.
            packageUris[package.Key] = packageUri!;
        }

        RevitLogger.Info($"[Revit.Update] Manifest validation succeeded; channel={Safe(Channel)}; version={Safe(Version)}; packageCount={packageUris.Count}.");
        return RevitUpdateValidationResult.Valid(installerUri!, packageUris);
    }

    /// <summary>
    /// Returns negative, zero or positive. The numeric cores are compared first, so "1.10.0"
    /// against "1.9.0" compares 10 with 9 and is positive, where a plain string comparison would
    /// put it lower.
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        var leftCore = ParseVersionCore(left);
        var rightCore = ParseVersionCore(right);
        for (var i = 0; i < 3; i++)
        {
            var compare = leftCore[i].CompareTo(rightCore[i]);
            if (compare != 0)
            {
                return compare;
            }
        }

        // A version counts as a prerelease only when a '-' appears before any '+'.
        var leftHasPrerelease = HasPrerelease(left);
        var rightHasPrerelease = HasPrerelease(right);
        if (leftHasPrerelease == rightHasPrerelease)
        {
            // When both have the same prerelease state, the identifiers are compared in turn:
            // numeric ones as numbers, so "1.0.0-rc.10" is greater than "1.0.0-rc.9", the others
            // case-insensitively, so build suffixes also order: "1.0.0+b" is greater than
            // "1.0.0+a". With all shared identifiers equal, the one with more is greater.
            var leftParts = left.Split('.', '-', '+');
            var rightParts = right.Split('.', '-', '+');
            for (var i = 0; i < Math.Min(leftParts.Length, rightParts.Length); i++)
            {
                var compare = int.TryParse(leftParts[i], out var leftNumber) && int.TryParse(rightParts[i], out var rightNumber)
                    ? leftNumber.CompareTo(rightNumber)
                    : string.Compare(leftParts[i], rightParts[i], StringComparison.OrdinalIgnoreCase);
                if (compare != 0)
                {
                    return compare;
                }
            }

            return leftParts.Length.CompareTo(rightParts.Length);
        }

        // Release versions outrank prereleases with the same major/minor/patch core.
        return leftHasPrerelease ? -1 : 1;
    }

    internal static bool IsValidVersion(string? value)
        => !string.IsNullOrWhiteSpace(value) && VersionPattern.IsMatch(value.Trim());

    internal static bool IsValidSha256(string? value)
        => !string.IsNullOrWhiteSpace(value) && Sha256Pattern.IsMatch(value.Trim());

    /// <summary>
    /// Every failure is logged at warning level with its reason code before the invalid result is
    /// returned.
    /// </summary>
    private static RevitUpdateValidationResult Invalid(string reason)
    {
        RevitLogger.Warn($"[Revit.Update] Manifest validation failed; reason={reason}.");
        return RevitUpdateValidationResult.Invalid(reason);
    }

    private static int[] ParseVersionCore(string? value)
    {
        // Splitting with a count of 2 keeps only the text before the first '-' or '+'. A null
        // input becomes empty and yields [0,0,0].
        var core = (value ?? string.Empty).Split(new[] { '-', '+' }, 2)[0];
        var parts = core.Split('.');
        var result = new[] { 0, 0, 0 };
        for (var i = 0; i < Math.Min(parts.Length, result.Length); i++)
        {
            // A failed TryParse writes 0, so "1.x.3" gives [1,0,3]. Missing parts stay 0, so "2.1"
            // gives [2,1,0], and parts after the third are ignored.
            _ = int.TryParse(parts[i], out result[i]);
        }

        return result;
    }

    private static bool HasPrerelease(string value)
    {
        var plus = value.IndexOf('+');
        var dash = value.IndexOf('-');
        // A '-' that follows a '+' belongs to build metadata: "1.0.0+build-7" is not a prerelease,
        // while "1.0.0-rc+7" is.
        return dash >= 0 && (plus < 0 || dash < plus);
    }

    /// <summary>
    /// Used only in log messages, so blank values print as "unknown".
    /// </summary>
    private static string Safe(string? value)
        => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
}

/// <summary>
/// One downloadable file, given as a URL and an expected SHA-256 hex digest. The manifest holds one
/// for the installer and one per Revit year.
/// </summary>
internal sealed class RevitUpdateArtifact
{
    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;

    [JsonProperty("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// The checks run in this order: URL present, digest format, then URL resolution. resolvedUri
    /// is non-null only when the method returns true. The digest is checked here for format only.
    /// </summary>
    internal bool Validate(Uri baseUri, out Uri? resolvedUri, out string reason)
    {
        resolvedUri = null;
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(Url))
        {
            reason = "missing_url";
            return false;
        }

        if (!RevitUpdateManifest.IsValidSha256(Sha256))
        {
            reason = "invalid_sha256";
            return false;
        }

        if (!TryResolveTrustedUri(baseUri, Url.Trim(), out resolvedUri, out reason))
        {
            return false;
        }

        return true;
    }

    private static bool TryResolveTrustedUri(Uri baseUri, string rawUrl, out Uri? resolvedUri, out string reason)
    {
        resolvedUri = null;
        reason = string.Empty;
        // A backslash or ".." anywhere in the raw text is rejected before parsing, even inside a
        // query string.
        if (rawUrl.Contains("\\") || rawUrl.Contains(".."))
        {
            reason = "unsafe_path";
            return false;
        }

        if (!Uri.TryCreate(rawUrl, UriKind.RelativeOrAbsolute, out var candidate))
        {
            reason = "invalid_url";
            return false;
        }

        if (!candidate.IsAbsoluteUri)
        {
            if (!rawUrl.StartsWith("/", StringComparison.Ordinal))
            {
                reason = "relative_url_not_rooted";
                return false;
            }

            resolvedUri = new Uri(baseUri, rawUrl);
            return true;
        }

        // Absolute URLs with other schemes, such as file or ftp, are refused.
        if (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps)
        {
            reason = "unsupported_scheme";
            return false;
        }

        // The host is compared case-insensitively, and port and scheme must match exactly. An http
        // link under an https base therefore fails, even on the same host.
        if (!string.Equals(candidate.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || candidate.Port != baseUri.Port
            || !string.Equals(candidate.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            reason = "origin_mismatch";
            return false;
        }

        resolvedUri = candidate;
        return true;
    }
}

/// <summary>
/// Invalid results carry a null installer URI and an empty, non-null package map, so callers can
/// enumerate PackageUris without a null check. Successful results carry Reason "ok".
/// </summary>
internal sealed class RevitUpdateValidationResult
{
    private RevitUpdateValidationResult(bool isValid, string reason, Uri? installerUri, Dictionary<string, Uri> packageUris)
    {
        IsValid = isValid;
        Reason = reason;
        InstallerUri = installerUri;
        PackageUris = packageUris;
    }

    internal bool IsValid { get; }
    internal string Reason { get; }
    internal Uri? InstallerUri { get; }
    internal Dictionary<string, Uri> PackageUris { get; }

    internal static RevitUpdateValidationResult Valid(Uri installerUri, Dictionary<string, Uri> packageUris)
        => new(true, "ok", installerUri, packageUris);

    internal static RevitUpdateValidationResult Invalid(string reason)
        => new(false, reason, null, new Dictionary<string, Uri>(StringComparer.Ordinal));
}

/// <summary>
/// On failure InstallerPath is empty, so a path is only meaningful when Succeeded is true.
/// </summary>
internal sealed class RevitUpdateDownloadResult
{
    private RevitUpdateDownloadResult(bool succeeded, string installerPath, string reason)
    {
        Succeeded = succeeded;
        InstallerPath = installerPath;
        Reason = reason;
    }

    internal bool Succeeded { get; }
    internal string InstallerPath { get; }
    internal string Reason { get; }

    internal static RevitUpdateDownloadResult Success(string installerPath)
        => new(true, installerPath, "ok");

    internal static RevitUpdateDownloadResult Failed(string reason)
        => new(false, string.Empty, reason);
}

internal sealed class RevitUpdateLaunchResult
{
    private RevitUpdateLaunchResult(bool succeeded, string reason)
    {
        Succeeded = succeeded;
        Reason = reason;
    }

    internal bool Succeeded { get; }
    internal string Reason { get; }

    internal static RevitUpdateLaunchResult Success() => new(true, "ok");
    internal static RevitUpdateLaunchResult Failed(string reason) => new(false, reason);
}

/// <summary>
/// Only Available carries the manifest and its validation result, and it takes ManifestVersion from
/// the manifest itself. Failed records an empty manifest version, while None keeps whatever version
/// the caller passes.
/// </summary>
internal sealed class RevitUpdateCheckResult
{
    private RevitUpdateCheckResult(string status, string reason, string currentVersion, string manifestVersion, RevitUpdateManifest? manifest, RevitUpdateValidationResult? validation)
    {
        Status = status;
        Reason = reason;
        CurrentVersion = currentVersion;
        ManifestVersion = manifestVersion;
        Manifest = manifest;
        Validation = validation;
    }

    /// <summary>
    /// "none", "failed" or "available", as the update state file records it.
    /// </summary>
    internal string Status { get; }
    internal string Reason { get; }
    internal string CurrentVersion { get; }
    internal string ManifestVersion { get; }
    internal RevitUpdateManifest? Manifest { get; }
    internal RevitUpdateValidationResult? Validation { get; }

    internal static RevitUpdateCheckResult None(string reason, string currentVersion, string manifestVersion)
        => new("none", reason, currentVersion, manifestVersion, null, null);

    internal static RevitUpdateCheckResult Failed(string reason, string currentVersion)
        => new("failed", reason, currentVersion, string.Empty, null, null);

    internal static RevitUpdateCheckResult Available(string currentVersion, RevitUpdateManifest manifest, RevitUpdateValidationResult validation)
        => new("available", "ok", currentVersion, manifest.Version, manifest, validation);
}
