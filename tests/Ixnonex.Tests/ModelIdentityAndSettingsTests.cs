/*
 * Pins two behaviours. RevitModelIdentity classifies where a document came from and derives a
 * stable model id; RevitPluginSettings loads, clamps and derives its addresses. The identity tests
 * build minimal documents that have project information, then set a path or a worksharing central
 * path to select each source kind. The settings tests either write settings.json into a fresh
 * profile before each Load, or set properties directly and read back the derived intervals,
 * manifest address and origin.
 */
using Autodesk.Revit.DB;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Model;
using Xunit;

namespace Ixnonex.Tests;

public class RevitModelIdentityTests
{
    /// <summary>
    /// Adds ProjectInfo because From returns null for a document without it; an empty path makes
    /// the document unsaved.
    /// </summary>
    private static Document Model(string pathName = "")
    {
        var document = new Document("Tower", pathName);
        document.Add(new ProjectInfo());
        return document;
    }

    [Fact]
    public void Each_source_kind_salts_the_model_id_and_unusable_documents_have_none()
    {
        var local = RevitModelIdentity.From(Model(@"C:\Models\Tower.rvt"))!;
        Assert.Equal("local_file", local.SourceKind);
        Assert.Equal(@"C:\Models\Tower.rvt", local.SourcePath);
        Assert.Equal("Tower", local.Title);
        // The model id is 64 lowercase hex characters and can be recomputed from the project-info
        // id and the source-uri hash alone.
        Assert.Matches("^[0-9a-f]{64}$", local.ModelId);
        Assert.Equal(RevitModelIdentity.DerivePublicModelId(local.ProjectInfoUniqueId, local.SourceUriHash), local.ModelId);

        var workshared = Model(@"C:\Users\me\Tower_me.rvt");
        // Once a central path is set, the kind becomes workshared_file and the displayed source is
        // the central path, not the local copy.
        workshared.SetWorksharingCentralModelPath(@"\\server\share\Tower.rvt");
        var central = RevitModelIdentity.From(workshared)!;
        Assert.Equal("workshared_file", central.SourceKind);
        Assert.Equal(@"\\server\share\Tower.rvt", central.SourceUriDisplay);

        var revitServer = Model();
        revitServer.SetWorksharingCentralModelPath("RSN://server/Projects/Tower.rvt");
        Assert.Equal("revit_server", RevitModelIdentity.From(revitServer)!.SourceKind);

        var noCentral = Model();
        noCentral.SetWorksharingCentralModelPath(null);
        // A workshared document without a central path is only weakly identified, just like an
        // unsaved one.
        Assert.Equal("weak", RevitModelIdentity.From(noCentral)!.SourceKind);

        var unsaved = RevitModelIdentity.From(Model())!;
        Assert.Equal("weak", unsaved.SourceKind);
        Assert.StartsWith("unsaved:", unsaved.SourcePath);

        // A document without project information, or no document at all, gives no identity.
        Assert.Null(RevitModelIdentity.From(new Document("No project information")));
        Assert.Null(RevitModelIdentity.From(null));
    }

    [Fact]
    public void Paths_that_differ_only_in_case_or_slashes_give_the_same_model_id()
    {
        // The case of the drive letter and file name and the direction of the slashes are
        // normalized away, so both spellings compare equal.
        Assert.Equal(
            RevitModelIdentity.NormalizeSourceUri("local_file", @"C:\Models\Tower.rvt"),
            RevitModelIdentity.NormalizeSourceUri("local_file", "c:/models/TOWER.rvt"));

        var document = Model(@"D:\Local\Tower_me.rvt");
        document.SetWorksharingCentralModelPath(@"\\Server\Share\TOWER.rvt");
        var first = RevitModelIdentity.From(document)!.ModelId;
        // Changing only the central path's case and slashes keeps the id; pointing at a different
        // file changes it.
        document.SetWorksharingCentralModelPath("//server/share/tower.rvt");
        Assert.Equal(first, RevitModelIdentity.From(document)!.ModelId);
        document.SetWorksharingCentralModelPath("//server/share/annex.rvt");
        Assert.NotEqual(first, RevitModelIdentity.From(document)!.ModelId);
    }
}

public class RevitPluginSettingsTests
{
    [Fact]
    public void Missing_unreadable_or_blank_address_files_fall_back_to_the_defaults()
    {
        TestHome.Fresh();
        Assert.Equal(RevitPluginSettings.DefaultBaseUrl, RevitPluginSettings.Load().BaseUrl);

        TestHome.WriteSettings("{ not json");
        Assert.Equal(RevitPluginSettings.DefaultBaseUrl, RevitPluginSettings.Load().BaseUrl);

        // A blank baseUrl discards the whole file, its other values with it.
        TestHome.WriteSettings("{\"baseUrl\":\" \",\"instanceHeartbeatIntervalSeconds\":90}");
        var blank = RevitPluginSettings.Load();
        Assert.Equal(RevitPluginSettings.DefaultBaseUrl, blank.BaseUrl);
        // Because the blank address discarded the file, the heartbeat is the default 45 rather
        // than 90.
        Assert.Equal(45, blank.InstanceHeartbeatIntervalSeconds);

        TestHome.WriteSettings("{\"baseUrl\":\"https://chat.example:8443/app\",\"updateChannel\":\"beta\"}");
        var written = RevitPluginSettings.Load();
        // Load keeps the address as written, port and path included; only Origin trims it.
        Assert.Equal("https://chat.example:8443/app", written.BaseUrl);
        Assert.Equal("beta", written.UpdateChannel);
        // Keys absent from the file keep their defaults, here 24 hours between update checks.
        Assert.Equal(24, written.UpdateCheckIntervalHours);
    }

    [Theory]
    [InlineData(10, 15, 0, 1)]
    [InlineData(600, 300, 500, 168)]
    [InlineData(60, 60, 12, 12)]
    public void Intervals_are_clamped(int heartbeatSeconds, int expectedSeconds, int checkHours, int expectedHours)
    {
        var settings = new RevitPluginSettings { InstanceHeartbeatIntervalSeconds = heartbeatSeconds, UpdateCheckIntervalHours = checkHours };
        Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), settings.InstanceHeartbeatInterval);
        Assert.Equal(TimeSpan.FromHours(expectedHours), settings.UpdateCheckInterval);
    }

    [Theory]
    [InlineData("https://chat.example:8443/app", "", "https://chat.example:8443/payload/revit/stable/latest.json", "https://chat.example:8443")]
    [InlineData("https://chat.example:443/", "ftp://chat.example/latest.json", "https://chat.example/payload/revit/stable/latest.json", "https://chat.example")]
    [InlineData("not a url", "/relative.json", RevitPluginSettings.DefaultBaseUrl + "/payload/revit/stable/latest.json", RevitPluginSettings.DefaultBaseUrl)]
    [InlineData("http://chat.example", " http://updates.example/latest.json ", "http://updates.example/latest.json", "http://chat.example")]
    [InlineData("https://chat.example", "", "https://chat.example/payload/revit/beta/latest.json", "https://chat.example", " beta ")]
    public void The_manifest_address_and_origin_follow_the_base_address_and_channel(string baseUrl, string manifestUrl, string expectedManifest, string expectedOrigin, string channel = "stable")
    {
        // Without a usable UpdateManifestUrl, the manifest address is built as the origin plus
        // /payload/revit/<channel>/latest.json.
        var settings = new RevitPluginSettings { BaseUrl = baseUrl, UpdateManifestUrl = manifestUrl, UpdateChannel = channel };
        Assert.Equal(expectedManifest, settings.UpdateManifestUri.AbsoluteUri);
        Assert.Equal(expectedOrigin, settings.Origin);
    }
}
