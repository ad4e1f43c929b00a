/*
 * Exercises InstallationService against a throwaway user profile, rebuilt for every test because
 * each test gets a new instance of this class. Install, detection, uninstall and address checks
 * are judged by the files they leave under the local and roaming application-data folders, and by
 * the lines the service raises on LogMessage. InstallTwoYears is the shared setup: it seeds an
 * existing settings file, then installs two of the payload years.
 */
using System.Text;
using System.Text.Json.Nodes;
using EvvaRel.Services;
using Xunit;

namespace Ixnonex.Tests;

/// <summary>
/// The installer's service, with the payload `make revit-installer` embeds, in a fresh profile.
/// </summary>
public class InstallationServiceTests
{
    /// <summary>
    /// Must stay first. Fresh() repoints HOME, and field initializers run in declaration order, so
    /// _roaming is then resolved inside the same fresh profile.
    /// </summary>
    private readonly string _local = TestHome.Fresh();
    private readonly string _roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private readonly InstallationService _service = new();
    /// <summary>
    /// Collects the lines the service logs. The constructor subscribes it to LogMessage so that
    /// warnings can be asserted afterwards.
    /// </summary>
    private readonly List<string> _log = new();

    public InstallationServiceTests() => _service.LogMessage += _log.Add;

    private string Root => Path.Combine(_local, "Ixnonex", "Revit");

    private string Manifest(string year) => Path.Combine(_roaming, "Autodesk", "Revit", "Addins", year, "Ixnonex.Revit.addin");

    private void InstallTwoYears()
    {
        Directory.CreateDirectory(Root);
        // Seeds a prior settings file so that the install has to merge. baseUrl is expected to be
        // replaced, while the heartbeat of 90 and the extra team key are expected to survive.
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{\"baseUrl\":\"https://old.example\",\"instanceHeartbeatIntervalSeconds\":90,\"team\":\"bim\"}");
        _service.Install(new List<string> { "2023", "2025" }, " https://chat.example.test:443/portal/chats?x=1 ");
    }

    [Fact]
    public void Install_extracts_each_chosen_year_writes_its_manifest_and_merges_the_settings()
    {
        // The payload lists seven years, 2021 through 2027, in ascending order.
        Assert.Equal(new[] { "2021", "2022", "2023", "2024", "2025", "2026", "2027" }, _service.GetPayloadYears());

        InstallTwoYears();

        foreach (var (year, framework) in new[] { ("2023", ".NETFramework,Version=v4.8"), ("2025", ".NETCoreApp,Version=v8.0") })
        {
            var dll = Path.Combine(Root, year, "Ixnonex.Revit.dll");
            // Reading the DLL as ASCII exposes its target-framework attribute text. This shows
            // that 2023 received the .NET Framework 4.8 build and 2025 the .NET 8 build.
            Assert.Contains(framework, Encoding.ASCII.GetString(File.ReadAllBytes(dll)));
            Assert.True(File.Exists(Path.Combine(Root, year, "Newtonsoft.Json.dll")));
            var manifest = File.ReadAllText(Manifest(year));
            // The manifest must point at the absolute path of the DLL extracted for that year.
            Assert.Contains("<Assembly>" + dll + "</Assembly>", manifest);
            Assert.Contains("<FullClassName>Ixnonex.Revit.RevitApp</FullClassName>", manifest);
        }

        // 2024 was not chosen, so no folder may be extracted for it.
        Assert.False(Directory.Exists(Path.Combine(Root, "2024")));
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "settings.json")))!;
        Assert.Equal("https://chat.example.test", (string?)settings["baseUrl"]);
        // The install adds pluginVersion even though the seeded file had none.
        Assert.StartsWith("1.0.0", (string?)settings["pluginVersion"]);
        Assert.Equal(90, (int)settings["instanceHeartbeatIntervalSeconds"]!);
        Assert.Equal("bim", (string?)settings["team"]);
        // This machine has no Windows registry: the uninstall entry is only a warning.
        Assert.Contains(_log, line => line.StartsWith("[WARN] Не удалось зарегистрировать деинсталлятор"));
        Assert.Equal("https://chat.example.test", _service.GetConfiguredBaseUrl());
    }

    [Fact]
    public void Update_mode_finds_the_installed_years_and_install_mode_the_revit_years()
    {
        InstallTwoYears();
        // 2024 gets an Addins folder but no plugin, so it must show up among the Revit years but
        // not the installed years. Shared is not a year and must show up in neither.
        Directory.CreateDirectory(Path.Combine(_roaming, "Autodesk", "Revit", "Addins", "2024"));
        Directory.CreateDirectory(Path.Combine(_roaming, "Autodesk", "Revit", "Addins", "Shared"));

        Assert.Equal(new[] { "2023", "2025" }, _service.DetectInstalledPluginYears());
        Assert.Equal(new[] { "2023", "2024", "2025" }, _service.DetectRevitYears());
    }

    [Fact]
    public void Partial_uninstall_removes_manifests_and_year_folders_and_full_also_the_profile()
    {
        InstallTwoYears();
        Directory.CreateDirectory(Path.Combine(Root, "logs"));
        // Extra profile folders such as logs and WebView2 data must survive a partial uninstall
        // and be removed by a full one.
        Directory.CreateDirectory(Path.Combine(Root, "WebView2", "EBWebView"));

        var partial = _service.Uninstall(fullCleanup: false);
        Assert.True(partial.Succeeded);
        // Four is the two manifests plus the two year folders.
        Assert.Equal(4, partial.RemovedItems);
        Assert.False(File.Exists(Manifest("2023")));
        Assert.False(Directory.Exists(Path.Combine(Root, "2025")));
        Assert.True(File.Exists(Path.Combine(Root, "settings.json")));

        // Full cleanup runs after the partial one and removes the whole Root, including settings,
        // logs and the WebView2 folder.
        var full = _service.Uninstall(fullCleanup: true);
        Assert.True(full.Succeeded);
        Assert.Equal(4, full.RemovedItems);
        Assert.False(Directory.Exists(Root));
        Assert.Equal($"Удаление завершено. Удалено объектов: 4; предупреждений: {full.WarningCount}.", full.Summary);
    }

    [Fact]
    public void Addresses_are_checked_and_an_unreadable_settings_file_gives_the_default()
    {
        // Whitespace-only input fails with a message; the normalized value is not used when the
        // call returns false.
        Assert.False(InstallationService.TryNormalizeBaseUrl("  ", out _, out var empty));
        Assert.Equal("Укажите адрес сервера ixnonex.", empty);
        Assert.False(InstallationService.TryNormalizeBaseUrl("ftp://chat.example", out _, out var scheme));
        Assert.Equal("Адрес должен быть абсолютным URL с http:// или https://.", scheme);
        Assert.True(InstallationService.TryNormalizeBaseUrl("http://chat.example:8080/x", out var withPort, out _));
        Assert.Equal("http://chat.example:8080", withPort);

        // The configured address falls back to DefaultBaseUrl instead of throwing in three cases:
        // no settings file, unparseable JSON, and a non-http address.
        Assert.Equal(InstallationService.DefaultBaseUrl, _service.GetConfiguredBaseUrl());
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{ not json");
        Assert.Equal(InstallationService.DefaultBaseUrl, _service.GetConfiguredBaseUrl());
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{\"baseUrl\":\"mailto:x\"}");
        Assert.Equal(InstallationService.DefaultBaseUrl, _service.GetConfiguredBaseUrl());
    }

    [Fact]
    public void Install_refuses_no_year_and_a_year_the_installer_does_not_support()
    {
        var none = Assert.Throws<InvalidOperationException>(() => _service.Install(new List<string>(), "https://chat.example"));
        Assert.Equal("Не выбрана ни одна версия Revit для установки.", none.Message);
        var unsupported = Assert.Throws<InvalidOperationException>(() => _service.Install(new List<string> { "2020" }, "https://chat.example"));
        Assert.Equal("Revit 2020 не поддерживается этим установщиком.", unsupported.Message);
        // Validation happens before anything is written, so the refused year leaves no Addins
        // folder behind.
        Assert.False(Directory.Exists(Path.Combine(_roaming, "Autodesk", "Revit", "Addins", "2020")));
    }
}
