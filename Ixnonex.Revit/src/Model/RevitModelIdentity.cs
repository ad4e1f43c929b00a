using System.Security.Cryptography;
using System.Text;
using Ixnonex.Revit.Diagnostics;
using Autodesk.Revit.DB;

namespace Ixnonex.Revit.Model;

/// <summary>
/// Derives a stable, opaque model id for the active Revit document.
///
/// The id is derived from ProjectInformation.UniqueId and the model's source namespace
/// (local file, workshared central file, Revit Server path or a weak fallback), so it
/// persists across panel/Revit restarts.
/// Do NOT use document.PathName as the model identity (it is the file path, not a stable id).
/// </summary>
internal sealed class RevitModelIdentity
{
    private const string ModelIdVersionPrefix = "ixnonex:model:v1";

    private RevitModelIdentity(
        string modelId,
        string projectInfoUniqueId,
        string sourceKind,
        string sourceUriHash,
        string sourceUriDisplay,
        string title)
    {
        ModelId = modelId;
        ProjectInfoUniqueId = projectInfoUniqueId;
        SourceKind = sourceKind;
        SourceUriHash = sourceUriHash;
        SourceUriDisplay = sourceUriDisplay;
        Title = title;
    }

    /// <summary>Opaque ixnonex public model id. Never returned as a Revit element id.</summary>
    public string ModelId { get; }

    /// <summary>Raw Revit ProjectInformation.UniqueId (adapter-internal, do not expose to ixnonex).</summary>
    public string ProjectInfoUniqueId { get; }

    /// <summary>Source namespace used to salt the hash: local_file | revit_server | workshared_file | weak.</summary>
    public string SourceKind { get; }

    /// <summary>SHA-256 of the normalized source URI (an input of the public model id).</summary>
    public string SourceUriHash { get; }

    /// <summary>Human-readable source path (not sent to ixnonex as identity, useful for UI).</summary>
    public string SourceUriDisplay { get; }

    /// <summary>User-visible model title (non-unique).</summary>
    public string Title { get; }

    /// <summary>Convenience: user-displayable path/host+share (best effort).</summary>
    public string SourcePath => SourceUriDisplay;

    /// <summary>
    /// Derives a stable <see cref="RevitModelIdentity"/> for the given document.
    /// Returns <c>null</c> when the document is null, has no usable identity source, or cannot be read.
    ///
    /// Derivation rule:
    ///   X = document.ProjectInformation.UniqueId           (required)
    ///   S = source namespace (kind + normalized URI)
    ///   H = SHA-256(utf8("ixnonex:model:v1|" + SHA-256hex(S) + "|" + X))  → hex64
    ///   modelId = H
    /// </summary>
    public static RevitModelIdentity? From(Document? document)
    {
        // A null document, a missing ProjectInformation or a blank UniqueId all yield null rather
        // than an id; callers must handle the absence.
        if (document is null)
        {
            return null;
        }

        try
        {
            var projectInfo = document.ProjectInformation;
            if (projectInfo is null)
            {
                RevitLogger.Warn("[Revit.Identity] ProjectInformation is null; cannot derive model id.");
                return null;
            }

            var projectInfoUniqueId = projectInfo.UniqueId;
            if (string.IsNullOrWhiteSpace(projectInfoUniqueId))
            {
                RevitLogger.Warn("[Revit.Identity] ProjectInfo.UniqueId is empty; cannot derive model id.");
                return null;
            }

            // Two hashing steps: the normalized source string is hashed on its own, then that hex
            // is hashed again with the UniqueId. A local "C:\Models\Tower.rvt" becomes
            // "local_file:c:/models/tower.rvt" before the first hash.
            var sourceNamespace = ResolveSourceNamespace(document, projectInfoUniqueId);
            var sourceHash = Sha256Hex(sourceNamespace.NormalizedUri);
            var modelId = DerivePublicModelId(projectInfoUniqueId, sourceHash);

            // The title is display-only and not hashed, so renaming the model leaves ModelId
            // unchanged.
            var title = document.Title ?? string.Empty;

            // Only the first 12 hex characters of each hash reach the log.
            RevitLogger.Debug(
                "[Revit.Identity] Derived model identity; " +
                $"sourceKind={sourceNamespace.Kind}; " +
                $"projectInfoUniqueId={projectInfoUniqueId}; " +
                $"sourceHashPrefix={Prefix(sourceHash)}; " +
                $"publicModelIdPrefix={Prefix(modelId)}.");

            return new RevitModelIdentity(
                modelId,
                projectInfoUniqueId,
                sourceNamespace.Kind,
                sourceHash,
                sourceNamespace.DisplayUri,
                title);
        }
        catch (Exception ex)
        {
            // Any Revit API failure while reading the document becomes a null result; this method
            // never throws for a non-null document.
            RevitLogger.Error("[Revit.Identity] Failed to read model identity from document.", ex);
            return null;
        }
    }

    internal static string DerivePublicModelId(string projectInfoUniqueId, string sourceUriHash)
    {
        // The UniqueId is only trimmed, so its letter case still affects the id, while the source
        // hash is also lowercased and ignores case.
        var normalizedProjectInfoUniqueId = (projectInfoUniqueId ?? string.Empty).Trim();
        var normalizedSourceHash = (sourceUriHash ?? string.Empty).Trim().ToLowerInvariant();
        // The "v1" prefix freezes this digest formula; changing it changes every derived model id.
        var salt = $"{ModelIdVersionPrefix}|{normalizedSourceHash}|{normalizedProjectInfoUniqueId}";
        return Sha256Hex(salt);
    }

    internal static string NormalizeSourceUri(string sourceKind, string rawSourceUri)
    {
        // A blank kind becomes "weak", matching SourceNamespace.From, so both entry points hash
        // the same string.
        var normalizedKind = string.IsNullOrWhiteSpace(sourceKind) ? "weak" : sourceKind.Trim().ToLowerInvariant();
        var normalizedInput = (rawSourceUri ?? string.Empty).Trim();
        if (normalizedInput.Length == 0)
        {
            // An empty URI yields just the kind tag, such as "weak:", so all such models share one
            // source hash and differ only by UniqueId.
            return normalizedKind + ":";
        }

        // Backslashes become forward slashes for every kind, but only local files are expanded to
        // a full path, which also resolves relative segments.
        var normalized = normalizedInput.Replace('\\', '/');
        if (string.Equals(normalizedKind, "local_file", StringComparison.Ordinal))
        {
            try
            {
                normalized = Path.GetFullPath(normalizedInput).Replace('\\', '/');
            }
            catch
            {
                // Keep the raw input if Revit hands us a path shape that .NET rejects.
            }
        }

        // Lowercasing the whole string means paths differing only in case give the same id; the
        // kind tag keeps equal paths under different kinds apart.
        return normalizedKind + ":" + normalized.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Determines the "namespace" for the model source.
    /// Priority: workshared central (file or Revit Server) → local file → weak/unsaved.
    /// </summary>
    private static SourceNamespace ResolveSourceNamespace(Document document, string projectInfoUniqueId)
    {
        try
        {
            // Workshared models are keyed by their central path, not PathName, so local copies of
            // one central with the same UniqueId share a model id.
            if (document.IsWorkshared)
            {
                var centralPath = document.GetWorksharingCentralModelPath();
                if (centralPath is not null)
                {
                    var visible = ModelPathUtils.ConvertModelPathToUserVisiblePath(centralPath);
                    if (!string.IsNullOrWhiteSpace(visible))
                    {
                        var kind = visible.Trim().StartsWith("RSN://", StringComparison.OrdinalIgnoreCase)
                            ? "revit_server"
                            : "workshared_file";
                        return SourceNamespace.From(kind, visible);
                    }
                }

                RevitLogger.Warn("[Revit.Identity] Workshared model has no central path; using weak source namespace.");
                // With no central path the URI is built from the UniqueId alone, so the id depends
                // only on that value and the "workshared:" tag.
                return SourceNamespace.From("weak", "workshared:" + projectInfoUniqueId);
            }

            // PathName is empty for a document that has never been saved.
            var localPath = document.PathName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                return SourceNamespace.From("local_file", localPath);
            }

            RevitLogger.Warn("[Revit.Identity] Model has no central/local path; using weak source namespace.");
            return SourceNamespace.From("weak", "unsaved:" + projectInfoUniqueId);
        }
        catch (Exception ex)
        {
            RevitLogger.Warn("[Revit.Identity] Failed to resolve source namespace: " + ex.Message);
            // If resolution throws, a saved model is keyed as a local file. A workshared model can
            // then get an id different from the one its central path would give.
            var fallbackPath = document.PathName ?? string.Empty;
            return string.IsNullOrWhiteSpace(fallbackPath)
                ? SourceNamespace.From("weak", "error:" + projectInfoUniqueId)
                : SourceNamespace.From("local_file", fallbackPath);
        }
    }

    /// <summary>
    /// Keeps the display string unchanged next to its normalized form; only NormalizedUri is
    /// hashed.
    /// </summary>
    private sealed class SourceNamespace
    {
        private SourceNamespace(string kind, string displayUri, string normalizedUri)
        {
            Kind = kind;
            DisplayUri = displayUri;
            NormalizedUri = normalizedUri;
        }

        public string Kind { get; }

        public string DisplayUri { get; }

        public string NormalizedUri { get; }

        public static SourceNamespace From(string kind, string displayUri)
        {
            var normalizedKind = string.IsNullOrWhiteSpace(kind) ? "weak" : kind.Trim().ToLowerInvariant();
            var normalizedDisplayUri = displayUri ?? string.Empty;
            return new SourceNamespace(
                normalizedKind,
                normalizedDisplayUri,
                NormalizeSourceUri(normalizedKind, normalizedDisplayUri));
        }
    }

    /// <summary>SHA-256 → lowercase hex string (64 chars).</summary>
    private static string Sha256Hex(string input)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
        var hashBytes = sha.ComputeHash(bytes);
        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
        {
            // "x2" always emits two characters per byte, keeping leading zeros: 0x0A becomes "0a",
            // so the result is always 64 characters.
            sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    private static string Prefix(string value)
    {
        // Strings of 12 characters or fewer are returned whole.
        return string.IsNullOrEmpty(value) ? "(empty)" : value.Substring(0, Math.Min(12, value.Length));
    }

    /// <summary>
    /// Logs all candidate identity sources for a document for diagnostics.
    /// </summary>
    public static void LogIdentityDiagnostics(Document? document)
    {
        // Everything here is logged at Warn so it appears under the default Information threshold.
        if (document is null)
        {
            RevitLogger.Warn("[Revit.Identity] No active document to diagnose.");
            return;
        }

        try
        {
            var projectInfo = document.ProjectInformation;
            var projectInfoUniqueId = projectInfo?.UniqueId ?? "(null)";
            var isWorkshared = document.IsWorkshared;
            var isDetached = document.IsDetached;

            string centralPath = "(not workshared)";
            if (isWorkshared)
            {
                var central = document.GetWorksharingCentralModelPath();
                centralPath = central is not null
                    ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central)
                    : "(no central path)";
            }

            var localPath = document.PathName ?? "(unsaved)";

            RevitLogger.Warn(
                $"[Revit.Identity] title={document.Title ?? "(null)"}; " +
                $"projectInfoUniqueId={projectInfoUniqueId}; " +
                $"isWorkshared={isWorkshared}; " +
                $"isDetached={isDetached}; " +
                $"localPath={localPath}; " +
                $"centralPath={centralPath}");
        }
        catch (Exception ex)
        {
            RevitLogger.Error("[Revit.Identity] Failed to read identity diagnostics.", ex);
        }
    }
}
