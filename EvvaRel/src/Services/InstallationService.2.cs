/*
 * Installs and removes a Revit add-in for the current Windows user, using a zip archive embedded
 * in the assembly as the source of files. Install checks its inputs, loads the archive once, and
 * then, for each chosen Revit year, replaces a per-year folder under LocalApplicationData,
 * extracts that year's files and writes an .addin manifest under the roaming Revit Addins folder.
 * It then saves the server base URL to settings.json and registers a per-user uninstall entry.
 * Uninstall undoes these steps for every supported year and returns counts of removed items,
 * warnings and errors. Progress and problems are reported as text through the LogMessage event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EvvaRel.Services;

/// <summary>
/// Управляет установкой и удалением ixnonex Revit add-in для одного пользователя Windows.
/// Payload встроен в установщик как ресурс.
/// </summary>
public sealed class InstallationService
{
    /// <summary>
    /// Receives every progress line, each tagged with [INFO], [WARN] or [ERROR] or left untagged;
    /// with no subscriber the messages are dropped.
    /// </summary>
    public event Action<string>? LogMessage;

    private void Log(string message) => LogMessage?.Invoke(message);

    /// <summary>
    /// The allow-list for years in three places: folder detection, payload scanning and Install.
    /// Uninstall also walks this whole set, whatever was actually installed.
    /// </summary>
    private static readonly HashSet<string> SupportedRevitYears = new(StringComparer.Ordinal)
        { "2021", "2022", "2023", "2024", "2025", "2026", "2027" };

    private const string UninstallRegistryKeyName = "IxnonexRevit";
    private const string AddinFileName = "Ixnonex.Revit.addin";
    private const string AddinAssemblyName = "Ixnonex.Revit.dll";
    private const string AddinId = "7b2f1c64-9d3e-4a58-8b6d-2c1e5f9a4d10";
    public const string DefaultBaseUrl = "https://ixnonex.ru";

    /// <summary>
    /// Never throws. A missing file, unreadable JSON or an invalid value all fall back to
    /// DefaultBaseUrl, and the last two are logged as warnings.
    /// </summary>
    public string GetConfiguredBaseUrl()
    {
        var path = SettingsFilePath();
        try
        {
            if (!File.Exists(path)) return DefaultBaseUrl;
            // A file without a baseUrl property keeps the property initializer's default, which
            // passes normalization. A JSON null literal gives a null object and takes the warning
            // path.
            var settings = JsonSerializer.Deserialize<PluginSettings>(File.ReadAllText(path));
            if (settings is not null && TryNormalizeBaseUrl(settings.BaseUrl, out var normalized, out _))
                return normalized;
            Log("[WARN] settings.json содержит некорректный baseUrl; используется https://ixnonex.ru.");
        }
        catch (Exception ex)
        {
            Log($"[WARN] Не удалось прочитать settings.json: {ex.Message}; используется {DefaultBaseUrl}.");
        }
        return DefaultBaseUrl;
    }

    public static bool TryNormalizeBaseUrl(string? input, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Укажите адрес сервера ixnonex.";
            return false;
        }

        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            error = "Адрес должен быть абсолютным URL с http:// или https://.";
            return false;
        }

        // BasePath/PathAndQuery/Fragment игнорируются.
        var builder = new UriBuilder(uri.Scheme, uri.Host);
        // Copying only a non-default port keeps ":443" or ":80" out of the result, so equal
        // servers normalize to the same string.
        if (!uri.IsDefaultPort) builder.Port = uri.Port;
        normalized = builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Treats a failed process query as "not running", so callers go ahead rather than block.
    /// </summary>
    public bool IsRevitRunning()
    {
        try { return Process.GetProcessesByName("Revit").Length > 0; }
        catch (Exception ex) { Log("[WARN] Не удалось проверить процессы Revit: " + ex.Message); return false; }
    }

    /// <summary>
    /// Reports which supported years already have a per-user Revit Addins folder. It returns a
    /// sorted list, which is empty if the folder is missing or cannot be listed.
    /// </summary>
    public List<string> DetectRevitYears()
    {
        var found = new List<string>();
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var addinsRoot = Path.Combine(appData, "Autodesk", "Revit", "Addins");
            if (Directory.Exists(addinsRoot))
            {
                foreach (var dir in Directory.GetDirectories(addinsRoot))
                {
                    var year = Path.GetFileName(dir);
                    if (SupportedRevitYears.Contains(year)) found.Add(year);
                }
            }
        }
        catch (Exception ex) { Log("[ERROR] Автодетект версий Revit не удался: " + ex.Message); }
        found.Sort();
        return found;
    }

    /// <summary>
    /// Возвращает версии Revit, имеющие payload внутри payload.zip (payload/&lt;year&gt;/*).
    /// </summary>
    public List<string> GetPayloadYears()
    {
        var result = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            var bytes = LoadPayloadArchive();
            using var ms = new MemoryStream(bytes, writable: false);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                // Archives may use backslashes as separators. Normalizing them lets one prefix
                // check handle both forms.
                var path = entry.FullName.Replace('\\', '/');
                if (!path.StartsWith("payload/", StringComparison.Ordinal)) continue;
                var rest = path.Substring("payload/".Length);
                var slash = rest.IndexOf('/');
                if (slash <= 0) continue;
                var year = rest.Substring(0, slash);
                if (SupportedRevitYears.Contains(year)) result.Add(year);
            }
        }
        catch (Exception ex)
        {
            Log("[ERROR] Не удалось прочитать версии из payload: " + ex.Message);
        }
        return result.ToList();
    }

    /// <summary>
    /// Устанавливает payload для всех отмеченных версий Revit.
    /// </summary>
    public void Install(List<string> selectedYears, string baseUrl)
    {
        Log("=== Начало установки ixnonex Revit add-in ===");
        if (selectedYears.Count == 0)
            throw new InvalidOperationException("Не выбрана ни одна версия Revit для установки.");
        if (!TryNormalizeBaseUrl(baseUrl, out var normalizedBaseUrl, out var baseUrlError))
            throw new InvalidOperationException(baseUrlError);
        if (IsRevitRunning())
            throw new InvalidOperationException("Обнаружен запущенный Revit. Закройте Revit перед установкой.");

        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Read once and shared by every year, since each extraction opens its own reader over the
        // same bytes.
        var payloadBytes = LoadPayloadArchive();

        Log("Выбранные версии Revit: " + string.Join(", ", selectedYears) + ".");
        Log($"[INFO] baseUrl выбран: {normalizedBaseUrl}.");

        foreach (var year in selectedYears)
        {
            if (!SupportedRevitYears.Contains(year))
                throw new InvalidOperationException("Revit " + year + " не поддерживается этим установщиком.");

            var installDir = Path.Combine(localData, "Ixnonex", "Revit", year);
            Log("Распаковка для Revit " + year + " → " + installDir);

            // Clearing the folder drops files left from an earlier payload. If deletion fails, it
            // is only a warning, and extraction then overwrites whatever remains.
            if (Directory.Exists(installDir))
            {
                try { Directory.Delete(installDir, recursive: true); }
                catch (Exception ex) { Log("[WARN] Не удалось очистить " + installDir + ": " + ex.Message); }
            }
            Directory.CreateDirectory(installDir);

            // Any exception here or in the assembly check ends the whole install, so settings.json
            // and the uninstall entry are not written.
            ExtractYearPayload(payloadBytes, year, installDir);

            var assemblyPath = Path.Combine(installDir, AddinAssemblyName);
            if (!File.Exists(assemblyPath))
                throw new FileNotFoundException(
                    $"Payload для Revit {year} не содержит {AddinAssemblyName}.", assemblyPath);

            var manifestDir = Path.Combine(appData, "Autodesk", "Revit", "Addins", year);
            Directory.CreateDirectory(manifestDir);
            var manifestPath = Path.Combine(manifestDir, AddinFileName);
            File.WriteAllText(manifestPath, BuildManifest(assemblyPath), Encoding.UTF8);
            Log("Манифест Revit " + year + " создан: " + manifestPath);
        }

        // Written only after every year succeeded. A failed registry registration is logged but
        // still counts as a successful install.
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

        Log("=== Установка успешно завершена! ===");
    }

    /// <summary>
    /// Revit loads the add-in from the absolute Assembly path. SecurityElement.Escape turns
    /// characters such as &amp; or &lt; in the user's profile path into XML entities, so the
    /// manifest stays well-formed.
    /// </summary>
    private static string BuildManifest(string assemblyPath)
    {
        var safeAssemblyPath = SecurityElement.Escape(assemblyPath);
        return
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<RevitAddIns>
  <AddIn Type=""Application"">
    <Name>ixnonex</Name>
    <Assembly>{safeAssemblyPath}</Assembly>
    <AddInId>{AddinId}</AddInId>
    <FullClassName>Ixnonex.Revit.RevitApp</FullClassName>
    <VendorId>ixnonex</VendorId>
    <VendorDescription>ixnonex — web chat and model to chat linking inside Revit</VendorDescription>
  </AddIn>
</RevitAddIns>";
    }

    private static string SettingsFilePath()
    {
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localData, "Ixnonex", "Revit", "settings.json");
    }

    private void WriteSettings(string baseUrl)
    {
        var path = SettingsFilePath();
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
        var json = JsonSerializer.Serialize(new PluginSettings { BaseUrl = baseUrl },
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json + Environment.NewLine, Encoding.UTF8);
        Log($"[INFO] settings.json записан: {path}; baseUrl={baseUrl}.");
    }

    /// <summary>
    /// Shared format for reading and writing settings.json. The JSON name "baseUrl" must match
    /// between this installer and whatever reads the file.
    /// </summary>
    private sealed class PluginSettings
    {
        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = DefaultBaseUrl;
    }

    /// <summary>
    /// The resource name "PayloadZip" must match the one the build embeds. If it is missing, the
    /// callers get FileNotFoundException.
    /// </summary>
    private static byte[] LoadPayloadArchive()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("PayloadZip")
            ?? throw new FileNotFoundException("Встроенный ресурс payload.zip не найден в установщике.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private void ExtractYearPayload(byte[] payloadBytes, string year, string installDir)
    {
        // Only entries under this prefix belong to the year. The bare prefix entry itself is
        // skipped because it maps to installDir.
        var yearPrefix = "payload/" + year + "/";
        int extracted = 0;
        using var bundleStream = new MemoryStream(payloadBytes, writable: false);
        using var zip = new ZipArchive(bundleStream, ZipArchiveMode.Read);
        var installRoot = Path.GetFullPath(installDir);
        // A trailing separator stops a sibling folder from passing the prefix test: without it,
        // "...\20245\x" would match the root "...\2024".
        if (!installRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            installRoot += Path.DirectorySeparatorChar;

        foreach (var entry in zip.Entries)
        {
            var entryName = entry.FullName.Replace('\\', '/');
            if (!entryName.StartsWith(yearPrefix, StringComparison.Ordinal) || entryName.Length == yearPrefix.Length)
                continue;

            var relative = entryName.Substring(yearPrefix.Length).Replace('/', Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(installDir, relative));
            // Any entry whose full path leaves the install root after resolution, such as
            // "payload/2024/../2023/a.dll", aborts extraction. The comparison ignores case,
            // matching Windows paths.
            if (!destination.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Payload для Revit " + year + " содержит небезопасный путь: " + entry.FullName);

            // Zip directory entries end with "/" and are only created. They do not count toward
            // extracted.
            if (entryName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                var parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                entry.ExtractToFile(destination, overwrite: true);
                extracted++;
            }
        }

        // Only files count, so a year with nothing but folder entries fails here, after its
        // install folder has already been cleared.
        if (extracted == 0)
            throw new FileNotFoundException($"Payload для Revit {year} не найден в payload.zip ({yearPrefix}).");
        Log($"Payload Revit {year} извлечён; файлов={extracted}.");
    }

    /// <summary>
    /// Succeeded depends only on ErrorCount; warnings never turn a result into a failure.
    /// </summary>
    public sealed record UninstallResult(bool Succeeded, int RemovedItems, int WarningCount, int ErrorCount)
    {
        public string Summary => Succeeded
            ? $"Удаление завершено. Удалено объектов: {RemovedItems}; предупреждений: {WarningCount}."
            : $"Удаление завершено с ошибками. Удалено: {RemovedItems}; предупреждений: {WarningCount}; ошибок: {ErrorCount}.";
    }

    /// <summary>
    /// Removes the manifest and payload folder for each supported year, and keeps going after a
    /// failure so it removes as much as possible. Failures there count as errors. With fullCleanup,
    /// a settings.json failure is also an error, while failures on logs, WebView2 and the root
    /// folder are warnings.
    /// </summary>
    public UninstallResult Uninstall(bool fullCleanup = false)
    {
        Log("=== Начало удаления ixnonex Revit add-in ===");
        if (IsRevitRunning())
            throw new InvalidOperationException("Обнаружен запущенный Revit. Закройте Revit перед удалением.");

        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        int removed = 0, warnings = 0, errors = 0;

        foreach (var year in SupportedRevitYears)
        {
            var manifestPath = Path.Combine(appData, "Autodesk", "Revit", "Addins", year, AddinFileName);
            RemoveFileIfExists(manifestPath, ref removed, ref errors);

            var payloadDir = Path.Combine(localData, "Ixnonex", "Revit", year);
            RemoveDirectoryIfExists(payloadDir, ref removed, ref errors, isCritical: true);
        }

        if (fullCleanup)
        {
            Log("[INFO] Полная очистка: settings.json, логи и WebView2-профиль текущего пользователя.");
            var userRoot = Path.Combine(localData, "Ixnonex", "Revit");
            RemoveFileIfExists(Path.Combine(userRoot, "settings.json"), ref removed, ref errors);
            RemoveDirectoryIfExists(Path.Combine(userRoot, "logs"), ref removed, ref warnings, isCritical: false);
            RemoveDirectoryIfExists(Path.Combine(userRoot, "WebView2"), ref removed, ref warnings, isCritical: false);
            // Runs after the child removals, so the root is removed only when they emptied it.
            // Anything unexpected in it keeps it in place.
            RemoveDirectoryIfEmpty(userRoot, ref removed, ref warnings);
        }

        // Any failure to remove the registry entry is only a warning, so a leftover entry does not
        // change Succeeded.
        RemoveUninstallRegistryEntry(ref removed, ref warnings);
        Log($"=== Удаление завершено. removed={removed}; warnings={warnings}; errors={errors}; fullCleanup={fullCleanup} ===");
        return new UninstallResult(errors == 0, removed, warnings, errors);
    }

    private void RemoveFileIfExists(string path, ref int removed, ref int errors)
    {
        if (!File.Exists(path)) return;
        try { File.Delete(path); removed++; Log("[INFO] Удалён файл: " + path); }
        catch (Exception ex) { errors++; Log("[ERROR] Не удалён файл " + path + ": " + ex.Message); }
    }

    /// <summary>
    /// Which counter rises depends on what the caller passes as failures. isCritical only chooses
    /// the log tag.
    /// </summary>
    private void RemoveDirectoryIfExists(string path, ref int removed, ref int failures, bool isCritical)
    {
        if (!Directory.Exists(path)) return;
        try { Directory.Delete(path, recursive: true); removed++; Log("[INFO] Удалён каталог: " + path); }
        catch (Exception ex) { failures++; Log($"[{(isCritical ? "ERROR" : "WARN")}] Не удалён каталог {path}: {ex.Message}"); }
    }

    private void RemoveDirectoryIfEmpty(string path, ref int removed, ref int warnings)
    {
        if (!Directory.Exists(path)) return;
        try
        {
            // A non-recursive delete plus this check means nothing unexpected inside the folder is
            // ever deleted.
            if (Directory.GetFileSystemEntries(path).Length > 0) return;
            Directory.Delete(path, recursive: false);
            removed++;
            Log("[INFO] Удалён пустой каталог: " + path);
        }
        catch (Exception ex) { warnings++; Log("[WARN] Не удалён пустой каталог " + path + ": " + ex.Message); }
    }

    private void RemoveUninstallRegistryEntry(ref int removed, ref int warnings)
    {
        try
        {
            using var uninstallRoot = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
            // Opened first only to see whether the key exists, so removed counts a key that was
            // actually present.
            using var existing = uninstallRoot?.OpenSubKey(UninstallRegistryKeyName);
            if (uninstallRoot is null || existing is null) return;
            uninstallRoot.DeleteSubKeyTree(UninstallRegistryKeyName, throwOnMissingSubKey: false);
            removed++;
            Log(@"[INFO] Удалён ключ реестра Uninstall\IxnonexRevit");
        }
        catch (Exception ex)
        {
            warnings++;
            Log("[WARN] Не удалён ключ реестра деинсталляции: " + ex.Message);
        }
    }

    private void RegisterInUninstall()
    {
        // Uses the running installer's own path so the uninstall entry can start it again. If
        // neither lookup gives a path, it falls back to a bare file name.
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "EvvaRel.exe";
        // Written under HKEY_CURRENT_USER, so it is a per-user entry that needs no administrator
        // rights and matches the per-user folders used above.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallRegistryKeyName);
        if (key == null) return;
        key.SetValue("DisplayName", "ixnonex Revit Add-in");
        // The quoted path plus "/uninstall" is the command Windows runs when the user chooses to
        // uninstall.
        key.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("Publisher", "ixnonex");
        key.SetValue("DisplayIcon", exe);
        // With NoModify and NoRepair set to 1, Windows shows only the uninstall action for this
        // entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
}
