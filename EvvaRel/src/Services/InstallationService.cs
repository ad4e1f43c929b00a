/*
 * Installs, finds and removes a per-user add-in for each supported host-application year. Every
 * payload operation reads one archive that is embedded in the executable. Install checks the year
 * list, the server address and that the host is not running before it writes anything. For each
 * year it then unpacks files into a local folder, writes a manifest into the roaming add-ins
 * folder that points at the unpacked assembly, and finally merges a shared settings file and adds
 * an uninstall registry entry. Uninstall takes the same paths in reverse and counts what it
 * removed, warned about or failed to remove. Progress is reported only through the LogMessage
 * event.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Microsoft.Win32;

namespace EvvaRel.Services;

public sealed class InstallationService
{
    private const string UninstallRegistryKeyName = "IxnonexRevit";
    private const string AddinFileName = "Ixnonex.Revit.addin";
    private const string AddinAssemblyName = "Ixnonex.Revit.dll";
    private const string AddinId = "7b2f1c64-9d3e-4a58-8b6d-2c1e5f9a4d10";
    public const string DefaultBaseUrl = "https://ixnonex.ru";

    /// <summary>
    /// The same year list bounds detection, payload scanning, installation and uninstall.
    /// Comparison is ordinal, so "2024" matches but " 2024" does not. Adding a year here is enough
    /// to make every operation handle it.
    /// </summary>
    private static readonly HashSet<string> SupportedRevitYears = new(StringComparer.Ordinal)
    {
        "2021", "2022", "2023", "2024", "2025", "2026", "2027",
    };

    /// <summary>
    /// Every message goes through Log. With no subscriber, messages are dropped and nothing else
    /// changes.
    /// </summary>
    public event Action<string>? LogMessage;

    private void Log(string message) => LogMessage?.Invoke(message);

    /// <summary>
    /// Returns a value for the UI that is always a usable address. A missing file, an unreadable or
    /// unparsable file, a literal JSON null, or an invalid baseUrl all fall back to DefaultBaseUrl,
    /// and only the last two cases log a warning.
    /// </summary>
    public string GetConfiguredBaseUrl()
    {
        var settingsPath = SettingsFilePath();

        try
        {
            if (!File.Exists(settingsPath)) return DefaultBaseUrl;

            var settings = JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(settingsPath));
            if (settings == null || !TryNormalizeBaseUrl(settings.BaseUrl, out var normalized, out _))
            {
                Log("[WARN] settings.json содержит некорректный baseUrl; используется " + DefaultBaseUrl + ".");
                return DefaultBaseUrl;
            }

            return normalized;
        }
        catch (Exception ex)
        {
            Log($"[WARN] Не удалось прочитать settings.json: {ex.Message}; используется {DefaultBaseUrl}.");
            return DefaultBaseUrl;
        }
    }

    /// <summary>
    /// Reduces any absolute http or https address to scheme, host and port only, so the path,
    /// query, fragment and trailing slash are dropped. For example, an https address on port 8443
    /// with path /api becomes scheme, host and ":8443". The same address on port 443 loses the
    /// port, because IsDefaultPort is true. On failure, normalized stays empty and error holds the
    /// message to show.
    /// </summary>
    public static bool TryNormalizeBaseUrl(string? input, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Укажите адрес сервера ixnonex.";
            return false;
        }

        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            error = "Адрес должен быть абсолютным URL с http:// или https://.";
            return false;
        }

        // Building from scheme and host alone discards user info and everything after the
        // authority. The port is copied only when it is non-default, so the result is the same
        // whether or not the input spelled out 443 or 80.
        var builder = new UriBuilder(uri.Scheme, uri.Host);
        if (!uri.IsDefaultPort) builder.Port = uri.Port;
        normalized = builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Matches processes by name only. If the process list cannot be read, this reports "not
    /// running" so that the caller is not blocked.
    /// </summary>
    public bool IsRevitRunning()
    {
        try
        {
            return Process.GetProcessesByName("Revit").Length > 0;
        }
        catch (Exception ex)
        {
            Log("[WARN] Не удалось проверить процессы Revit: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// A year counts as present when the roaming add-ins folder has a subfolder whose name is
    /// exactly a supported year. Other folders are ignored. On any exception, the years found
    /// before it are still returned. An ordinal sort orders the years correctly because they are
    /// all four-digit strings.
    /// </summary>
    public List<string> DetectRevitYears()
    {
        var result = new List<string>();

        try
        {
            var revitRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk",
                "Revit",
                "Addins");

            if (Directory.Exists(revitRoot))
            {
                foreach (var directory in Directory.GetDirectories(revitRoot))
                {
                    var year = Path.GetFileName(directory);
                    if (SupportedRevitYears.Contains(year))
                        result.Add(year);
                }
            }
        }
        catch (Exception ex)
        {
            Log("[ERROR] Автодетект версий Revit не удался: " + ex.Message);
        }

        result.Sort();
        return result;
    }

    /// <summary>
    /// Reads the years the embedded archive can supply from entry names shaped like
    /// payload/&lt;year&gt;/...; backslashes are normalised first. The SortedSet both removes
    /// duplicates and sorts, so many files under one year yield that year once.
    /// </summary>
    public List<string> GetPayloadYears()
    {
        var years = new SortedSet<string>(StringComparer.Ordinal);

        try
        {
            using var archiveBytes = new MemoryStream(LoadPayloadArchive(), writable: false);
            using var archive = new ZipArchive(archiveBytes, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                const string prefix = "payload/";
                if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;

                var rest = name[prefix.Length..];
                var slash = rest.IndexOf('/');
                // A slash at position 0 (payload//x) or no slash at all (a file directly under
                // payload/) means there is no year segment. Both cases are skipped.
                if (slash <= 0) continue;

                var year = rest[..slash];
                if (SupportedRevitYears.Contains(year))
                    years.Add(year);
            }
        }
        catch (Exception ex)
        {
            Log("[ERROR] Не удалось прочитать версии из payload: " + ex.Message);
        }

        return years.ToList();
    }

    /// <summary>
    /// Treats a year as installed only if the add-in assembly exists in its local install folder. A
    /// manifest without the assembly does not count. The loop runs over a HashSet, whose order is
    /// not defined, so the result is sorted afterwards.
    /// </summary>
    public List<string> DetectInstalledPluginYears()
    {
        var result = new List<string>();

        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var year in SupportedRevitYears)
            {
                var assemblyPath = Path.Combine(localAppData, "Ixnonex", "Revit", year, AddinAssemblyName);
                if (File.Exists(assemblyPath))
                    result.Add(year);
            }
        }
        catch (Exception ex)
        {
            Log("[WARN] Не удалось определить установленные версии ixnonex Revit add-in: " + ex.Message);
        }

        result.Sort();
        return result;
    }

    /// <summary>
    /// operationMode only appears in log lines. All validation that can reject the request runs
    /// before the first file is touched. Later steps can still throw partway: an unsupported year
    /// or an incomplete payload stops the loop, and the years already processed stay installed.
    /// </summary>
    public void Install(List<string> selectedYears, string baseUrl, string operationMode = "install")
    {
        Log($"=== Начало операции ixnonex Revit add-in; mode={operationMode}; version={ProductVersion} ===");

        if (selectedYears.Count == 0)
            throw new InvalidOperationException("Не выбрана ни одна версия Revit для установки.");

        if (!TryNormalizeBaseUrl(baseUrl, out var normalizedBaseUrl, out var baseUrlError))
            throw new InvalidOperationException(baseUrlError);

        if (IsRevitRunning())
            throw new InvalidOperationException("Обнаружен запущенный Revit. Закройте Revit перед установкой.");

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The archive is loaded into memory once and reused for every year. This avoids reading
        // the embedded resource again for each year.
        var payloadBytes = LoadPayloadArchive();

        Log("Выбранные версии Revit: " + string.Join(", ", selectedYears) + ".");
        Log($"[INFO] Installer operation mode={operationMode}; version={ProductVersion}.");
        Log("[INFO] baseUrl выбран: " + normalizedBaseUrl + ".");

        foreach (var year in selectedYears)
        {
            if (!SupportedRevitYears.Contains(year))
                throw new InvalidOperationException($"Revit {year} не поддерживается этим установщиком.");

            var installDir = Path.Combine(localAppData, "Ixnonex", "Revit", year);
            Log($"Распаковка для Revit {year} → {installDir}");

            // The old install folder is removed first so that files dropped from the payload do
            // not linger. If the deletion fails, only a warning is logged; extraction then
            // overwrites files in place and leaves any extra files behind.
            if (Directory.Exists(installDir))
            {
                try
                {
                    Directory.Delete(installDir, recursive: true);
                }
                catch (Exception ex)
                {
                    Log("[WARN] Не удалось очистить " + installDir + ": " + ex.Message);
                }
            }

            Directory.CreateDirectory(installDir);
            ExtractYearPayload(payloadBytes, year, installDir);

            // Extraction succeeding is not enough: the payload for each year must contain the
            // assembly that the manifest will reference. Otherwise the year is rejected before a
            // manifest is written.
            var assemblyPath = Path.Combine(installDir, AddinAssemblyName);
            if (!File.Exists(assemblyPath))
                throw new FileNotFoundException($"Payload для Revit {year} не содержит {AddinAssemblyName}.", assemblyPath);

            var addinDir = Path.Combine(roamingAppData, "Autodesk", "Revit", "Addins", year);
            Directory.CreateDirectory(addinDir);

            var addinFile = Path.Combine(addinDir, AddinFileName);
            File.WriteAllText(addinFile, BuildManifest(assemblyPath), Encoding.UTF8);
            Log($"Манифест Revit {year} создан: {addinFile}");
        }

        // Settings are shared by all years, so they are written once after the loop. An exception
        // here propagates after the manifests already exist, while a registry failure below is
        // only logged.
        WriteSettings(normalizedBaseUrl);

        try
        {
            RegisterInUninstall();
            Log("Регистрация деинсталлятора выполнена.");
        }
        catch (Exception ex)
        {
            Log("[WARN] Не удалось зарегистрировать деинсталлятор: " + ex.Message);
        }

        Log($"=== Операция успешно завершена; mode={operationMode}; version={ProductVersion} ===");
    }

    /// <summary>
    /// The absolute assembly path is XML-escaped because it is placed into element text. A profile
    /// path containing &amp; therefore becomes &amp;amp; in the manifest. The add-in id and class
    /// name are fixed, so reinstalling writes the same manifest content apart from the path.
    /// </summary>
    private static string BuildManifest(string assemblyPath)
    {
        var escapedPath = SecurityElement.Escape(assemblyPath);

        return $"""
<?xml version="1.0" encoding="utf-8"?>
<RevitAddIns>
  <AddIn Type="Application">
    <Name>ixnonex</Name>
    <Assembly>{escapedPath}</Assembly>
    <AddInId>{AddinId}</AddInId>
    <FullClassName>Ixnonex.Revit.RevitApp</FullClassName>
    <VendorId>ixnonex</VendorId>
    <VendorDescription>ixnonex — web chat and model to chat linking inside Revit</VendorDescription>
  </AddIn>
</RevitAddIns>
""";
    }

    /// <summary>
    /// The settings file sits one level above the per-year folders, so replacing a year folder
    /// during install never deletes it.
    /// </summary>
    private static string SettingsFilePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Ixnonex", "Revit", "settings.json");
    }

    /// <summary>
    /// Performs a read-modify-write. Only baseUrl and pluginVersion are replaced, so other stored
    /// values and unknown keys kept in ExtensionData survive. A write failure is logged and
    /// rethrown, which aborts Install.
    /// </summary>
    private void WriteSettings(string baseUrl)
    {
        var settingsPath = SettingsFilePath();
        var settingsDir = Path.GetDirectoryName(settingsPath);
        if (!string.IsNullOrWhiteSpace(settingsDir))
            Directory.CreateDirectory(settingsDir);

        var settings = ReadSettingsForWrite(settingsPath);
        settings.BaseUrl = baseUrl;
        settings.PluginVersion = ProductVersion;

        Log($"[INFO] Подготовка записи settings.json; baseUrl={baseUrl}; pluginVersion={settings.PluginVersion}.");

        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, json + Environment.NewLine, Encoding.UTF8);
            Log($"[INFO] settings.json записан: {settingsPath}; baseUrl={baseUrl}; pluginVersion={settings.PluginVersion}.");
        }
        catch (Exception ex)
        {
            Log("[ERROR] Ошибка записи settings.json: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Any unreadable or corrupt existing file, or one containing JSON null, yields a fresh object
    /// with defaults. The write that follows therefore replaces that file entirely.
    /// </summary>
    private PluginSettings ReadSettingsForWrite(string path)
    {
        try
        {
            if (!File.Exists(path)) return new PluginSettings();
            return JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(path)) ?? new PluginSettings();
        }
        catch (Exception ex)
        {
            Log("[WARN] Не удалось прочитать существующий settings.json перед записью: " + ex.Message + "; файл будет пересоздан.");
            return new PluginSettings();
        }
    }

    /// <summary>
    /// Copies the resource named PayloadZip into a byte array so that each caller can open its own
    /// read-only ZipArchive over it. A missing resource throws at once.
    /// </summary>
    private static byte[] LoadPayloadArchive()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var resource = assembly.GetManifestResourceStream("PayloadZip")
            ?? throw new FileNotFoundException("Встроенный ресурс payload.zip не найден в установщике.");
        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Extracts only the entries under payload/&lt;year&gt;/ into installDir. Every destination
    /// must resolve inside installDir, or the whole operation throws. The folder entry
    /// payload/&lt;year&gt;/ itself is skipped because the length check rejects it.
    /// </summary>
    private void ExtractYearPayload(byte[] payloadBytes, string year, string installDir)
    {
        var yearPath = $"payload/{year}/";
        var extracted = 0;

        using var archiveBytes = new MemoryStream(payloadBytes, writable: false);
        using var archive = new ZipArchive(archiveBytes, ZipArchiveMode.Read);

        var fullInstallDir = Path.GetFullPath(installDir);
        // A trailing separator is appended so that the prefix test compares whole folder names.
        // Without it, a path resolving to a sibling folder such as ...\2024x would pass a prefix
        // check against ...\2024.
        if (!fullInstallDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            fullInstallDir += Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            var entryName = entry.FullName.Replace('\\', '/');

            if (!entryName.StartsWith(yearPath, StringComparison.Ordinal) || entryName.Length == yearPath.Length)
                continue;

            var relativePath = entryName[yearPath.Length..].Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath collapses segments such as "..". An entry like
            // payload/2024/../2023/x.dll therefore resolves outside installDir and fails the check
            // that follows.
            var destinationPath = Path.GetFullPath(Path.Combine(installDir, relativePath));

            if (!destinationPath.StartsWith(fullInstallDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Payload для Revit {year} содержит небезопасный путь: {entry.FullName}");

            if (entryName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);

            entry.ExtractToFile(destinationPath, overwrite: true);
            extracted++;
        }

        // Only file entries are counted. A year whose archive folder holds nothing, or holds only
        // folder entries, is treated as missing.
        if (extracted == 0)
            throw new FileNotFoundException($"Payload для Revit {year} не найден в payload.zip ({yearPath}).");

        Log($"Payload Revit {year} извлечён; файлов={extracted}.");
    }

    /// <summary>
    /// Sweeps every supported year, not just the detected ones, so leftovers from any year are
    /// removed. Succeeded depends only on the error count. Each helper receives the counter that
    /// its outcome should increase, so the caller decides whether a failure counts as an error or a
    /// warning.
    /// </summary>
    public UninstallResult Uninstall(bool fullCleanup = false)
    {
        Log("=== Начало удаления ixnonex Revit add-in ===");

        if (IsRevitRunning())
            throw new InvalidOperationException("Обнаружен запущенный Revit. Закройте Revit перед удалением.");

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var removed = 0;
        var warnings = 0;
        var failures = 0;

        foreach (var year in SupportedRevitYears)
        {
            var addinFile = Path.Combine(roamingAppData, "Autodesk", "Revit", "Addins", year, AddinFileName);
            RemoveFileIfExists(addinFile, ref removed, ref failures);

            var installDir = Path.Combine(localAppData, "Ixnonex", "Revit", year);
            RemoveDirectoryIfExists(installDir, ref removed, ref failures, isCritical: true);
        }

        // Full cleanup also removes the shared settings file, which counts as an error if it
        // fails, and two subfolders, which count as warnings. The root folder is removed only if
        // nothing else is left in it.
        if (fullCleanup)
        {
            Log("[INFO] Полная очистка: settings.json, логи и WebView2-профиль текущего пользователя.");
            var ixnonexRoot = Path.Combine(localAppData, "Ixnonex", "Revit");
            RemoveFileIfExists(Path.Combine(ixnonexRoot, "settings.json"), ref removed, ref failures);
            RemoveDirectoryIfExists(Path.Combine(ixnonexRoot, "logs"), ref removed, ref warnings, isCritical: false);
            RemoveDirectoryIfExists(Path.Combine(ixnonexRoot, "WebView2"), ref removed, ref warnings, isCritical: false);
            RemoveDirectoryIfEmpty(ixnonexRoot, ref removed, ref warnings);
        }

        RemoveUninstallRegistryEntry(ref removed, ref warnings);
        Log($"=== Удаление завершено. removed={removed}; warnings={warnings}; errors={failures}; fullCleanup={fullCleanup} ===");
        return new UninstallResult(failures == 0, removed, warnings, failures);
    }

    /// <summary>
    /// A missing file is a no-op and is not counted as removed.
    /// </summary>
    private void RemoveFileIfExists(string path, ref int removed, ref int errors)
    {
        if (!File.Exists(path)) return;

        try
        {
            File.Delete(path);
            removed++;
            Log("[INFO] Удалён файл: " + path);
        }
        catch (Exception ex)
        {
            errors++;
            Log("[ERROR] Не удалён файл " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// isCritical changes only the log tag. Which total the failure adds to depends on the counter
    /// the caller passes as failures.
    /// </summary>
    private void RemoveDirectoryIfExists(string path, ref int removed, ref int failures, bool isCritical)
    {
        if (!Directory.Exists(path)) return;

        try
        {
            Directory.Delete(path, recursive: true);
            removed++;
            Log("[INFO] Удалён каталог: " + path);
        }
        catch (Exception ex)
        {
            failures++;
            Log($"[{(isCritical ? "ERROR" : "WARN")}] Не удалён каталог {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// The emptiness check runs first, and the deletion is non-recursive, so a folder holding
    /// anything is left alone without a warning.
    /// </summary>
    private void RemoveDirectoryIfEmpty(string path, ref int removed, ref int warnings)
    {
        if (!Directory.Exists(path)) return;

        try
        {
            if (Directory.GetFileSystemEntries(path).Length > 0) return;
            Directory.Delete(path, recursive: false);
            removed++;
            Log("[INFO] Удалён пустой каталог: " + path);
        }
        catch (Exception ex)
        {
            warnings++;
            Log("[WARN] Не удалён пустой каталог " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The child key is opened only to test whether it exists. This way removed increases only when
    /// an entry was actually present, and a missing entry is a silent no-op.
    /// </summary>
    private void RemoveUninstallRegistryEntry(ref int removed, ref int warnings)
    {
        try
        {
            using var uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
            using var ixnonexKey = uninstallKey?.OpenSubKey(UninstallRegistryKeyName);
            if (uninstallKey == null || ixnonexKey == null)
                return;

            uninstallKey.DeleteSubKeyTree(UninstallRegistryKeyName, throwOnMissingSubKey: false);
            removed++;
            Log("[INFO] Удалён ключ реестра Uninstall\\IxnonexRevit");
        }
        catch (Exception ex)
        {
            warnings++;
            Log("[WARN] Не удалён ключ реестра деинсталляции: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the per-user entry that lets the uninstall command run this executable with
    /// /uninstall. If the executable path cannot be found, a bare file name is used.
    /// </summary>
    private void RegisterInUninstall()
    {
        var exePath = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? "EvvaRel.exe";

        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallRegistryKeyName;
        using var uninstallKey = Registry.CurrentUser.CreateSubKey(key);
        if (uninstallKey != null)
        {
            uninstallKey.SetValue("DisplayName", "ixnonex Revit Add-in");
            uninstallKey.SetValue("UninstallString", "\"" + exePath + "\" /uninstall");
            uninstallKey.SetValue("DisplayVersion", ProductVersion);
            uninstallKey.SetValue("Publisher", "ixnonex");
            uninstallKey.SetValue("DisplayIcon", exePath);
            // Setting both flags to DWORD 1 leaves only the remove action offered for this entry.
            uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Summary picks its message from Succeeded. Warnings appear in both messages but never turn a
    /// result into a failure.
    /// </summary>
    public sealed record UninstallResult(bool Succeeded, int RemovedItems, int WarningCount, int ErrorCount)
    {
        public string Summary => Succeeded
            ? $"Удаление завершено. Удалено объектов: {RemovedItems}; предупреждений: {WarningCount}."
            : $"Удаление завершено с ошибками. Удалено: {RemovedItems}; предупреждений: {WarningCount}; ошибок: {ErrorCount}.";
    }

    /// <summary>
    /// Read from the informational version attribute. When the attribute is missing or blank,
    /// "0.0.0-dev" is used, so logs, settings and the registry always get a non-empty value.
    /// </summary>
    private static string ProductVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            return string.IsNullOrWhiteSpace(version) ? "0.0.0-dev" : version;
        }
    }

    /// <summary>
    /// Mirrors the settings file using the camelCase JSON key names. The initial values apply
    /// whenever a key is missing from an existing file. ExtensionData holds any keys this class
    /// does not declare, so they are written back unchanged.
    /// </summary>
    private sealed class PluginSettings
    {
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = DefaultBaseUrl;

        [JsonPropertyName("pluginVersion")]
        public string PluginVersion { get; set; } = string.Empty;

        [JsonPropertyName("instanceHeartbeatIntervalSeconds")]
        public int InstanceHeartbeatIntervalSeconds { get; set; } = 45;

        [JsonPropertyName("updateChannel")]
        public string UpdateChannel { get; set; } = "stable";

        [JsonPropertyName("updateManifestUrl")]
        public string UpdateManifestUrl { get; set; } = string.Empty;

        [JsonPropertyName("updateCheckIntervalHours")]
        public int UpdateCheckIntervalHours { get; set; } = 24;

        [JsonPropertyName("disableUpdateChecks")]
        public bool DisableUpdateChecks { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }
}
