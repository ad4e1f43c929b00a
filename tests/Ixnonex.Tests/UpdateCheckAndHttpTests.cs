/*
 * Tests for the Revit update checker, manifest validation and HTTP plumbing, all against an
 * in-process LocalHttpServer. The server's handler decides the status and body, and its Requests
 * list records what arrived so tests can check paths, headers and bodies. Checker tests build
 * settings whose base URL and manifest URL point at that server, then read the status and reason
 * strings from CheckAsync. Manifest tests call CompareVersions and Validate directly, without a
 * network. The HTTP tests send raw requests and compare what the server received with what was
 * sent.
 */
using System.Net;
using System.Text;
using Ixnonex.Revit.Compatibility;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Updates;
using Xunit;

namespace Ixnonex.Tests;

public class RevitUpdateCheckerTests
{
    /// <summary>
    /// Sixty-four hex characters, the length a SHA-256 checksum must have for the manifest to pass
    /// validation.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Artifact URLs are rooted relative paths, so they are valid only once resolved against the
    /// settings origin.
    /// </summary>
    private static string Manifest(string version = "9.0.0", string channel = "stable") =>
        "{\"channel\":\"" + channel + "\",\"version\":\"" + version + "\",\"installer\":{\"url\":\"/downloads/EvvaRel.exe\",\"sha256\":\"" + Sha + "\"}," +
        "\"packages\":{\"2025\":{\"url\":\"/downloads/2025.zip\",\"sha256\":\"" + Sha + "\"}}}";

    /// <summary>
    /// Calls TestHome.Fresh before building the settings, so every test that uses this helper goes
    /// through the same setup step.
    /// </summary>
    private static RevitPluginSettings Settings(string origin)
    {
        TestHome.Fresh();
        return new RevitPluginSettings { BaseUrl = origin, UpdateManifestUrl = origin + "/updates/latest.json" };
    }

    [Fact]
    public async Task A_newer_valid_manifest_is_available_with_addresses_on_the_settings_origin()
    {
        using var server = new LocalHttpServer(_ => (200, Manifest()));
        var settings = Settings(server.Origin);

        var result = await new RevitUpdateChecker(settings).CheckAsync(force: false);

        Assert.Equal("available", result.Status);
        Assert.Equal("9.0.0", result.ManifestVersion);
        // Relative URLs come back resolved against the origin, so "/downloads/EvvaRel.exe" becomes
        // the server origin plus that path.
        Assert.Equal(server.Origin + "/downloads/EvvaRel.exe", result.Validation!.InstallerUri!.AbsoluteUri);
        Assert.Equal(server.Origin + "/downloads/2025.zip", result.Validation.PackageUris["2025"].AbsoluteUri);
        // Exactly one request reaches the server, which shows that a check fetches only the
        // manifest and downloads neither the installer nor the package.
        Assert.Equal("/updates/latest.json", Assert.Single(server.Requests).PathAndQuery);
    }

    [Theory]
    [InlineData("0.1.0", "stable", 200, "none", "not_newer")]
    [InlineData("9.0.0", "beta", 200, "none", "channel_mismatch")]
    [InlineData(null, null, 200, "failed", "invalid_json")]
    [InlineData("9.0.0", "stable", 404, "failed", "network_or_io")]
    public async Task Rejected_manifests_and_failed_requests_give_their_reason(string? version, string? channel, int status, string expectedStatus, string expectedReason)
    {
        using var server = new LocalHttpServer(_ => (status, version is null ? "{ not json" : Manifest(version, channel!)));

        var result = await new RevitUpdateChecker(Settings(server.Origin)).CheckAsync(force: true);

        Assert.Equal(expectedStatus, result.Status);
        Assert.Equal(expectedReason, result.Reason);
    }

    [Fact]
    public async Task An_unreachable_server_fails_and_the_recorded_outcome_skips_unforced_checks_until_forced()
    {
        // The origin uses a port from FreePort with no server started on it, so the request cannot
        // connect.
        var settings = Settings("http://127.0.0.1:" + LocalHttpServer.FreePort());
        var checker = new RevitUpdateChecker(settings);

        Assert.Equal("network_or_io", (await checker.CheckAsync(force: false)).Reason);
        var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnonex", "Revit", "updates", "state.json");
        // The failed outcome is written to a state file under LocalApplicationData, and later
        // unforced checks consult that file.
        Assert.Contains("\"status\": \"failed\"", File.ReadAllText(state));

        // Right after the failure is recorded, an unforced check returns cache_fresh without
        // contacting the server, and force: true bypasses that.
        Assert.Equal("cache_fresh", (await checker.CheckAsync(force: false)).Reason);
        Assert.Equal("network_or_io", (await checker.CheckAsync(force: true)).Reason);

        settings.DisableUpdateChecks = true;
        // The disabled setting takes precedence over the cached state still on disk.
        Assert.Equal("disabled", (await checker.CheckAsync(force: false)).Reason);
    }
}

public class RevitUpdateManifestTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.0")]
    [InlineData("1.0.0", "1.0.0-rc.1")]
    [InlineData("1.0.0-rc.2", "1.0.0-rc.1")]
    [InlineData("1.0.0-rc.10", "1.0.0-rc.9")]
    [InlineData("1.0.0+b", "1.0.0+a")]
    [InlineData("1.0.0+build-5", "1.0.0")]
    public void Versions_order_by_core_then_prerelease_then_suffix(string newer, string older)
    {
        // Both directions are asserted, so the comparison must be antisymmetric. Note that "rc.10"
        // beats "rc.9", which means numeric identifiers compare as numbers, not text.
        Assert.True(RevitUpdateManifest.CompareVersions(newer, older) > 0);
        Assert.True(RevitUpdateManifest.CompareVersions(older, newer) < 0);
    }

    [Theory]
    [InlineData("https://other.example/EvvaRel.exe", "2025", "/p.zip", "installer_origin_mismatch")]
    [InlineData("downloads/EvvaRel.exe", "2025", "/p.zip", "installer_relative_url_not_rooted")]
    [InlineData("/downloads/../EvvaRel.exe", "2025", "/p.zip", "installer_unsafe_path")]
    [InlineData("/downloads\\EvvaRel.exe", "2025", "/p.zip", "installer_unsafe_path")]
    [InlineData("/downloads/EvvaRel.exe", "2020", "/p.zip", "unsupported_year")]
    [InlineData("/downloads/EvvaRel.exe", "2024", "http://chat.example/p.zip", "package_origin_mismatch")]
    [InlineData("https://chat.example/EvvaRel.exe", "2027", "/p.zip", "ok")]
    public void Installer_and_package_addresses_must_be_safe_and_on_the_settings_origin(string installerUrl, string year, string packageUrl, string expectedReason)
    {
        var sha = new string('b', 64);
        var manifest = new RevitUpdateManifest
        {
            Channel = "stable",
            Version = "2.0.0",
            Installer = new RevitUpdateArtifact { Url = installerUrl, Sha256 = sha },
        };
        manifest.Packages[year] = new RevitUpdateArtifact { Url = packageUrl, Sha256 = sha };

        Assert.Equal(expectedReason, manifest.Validate(new Uri("https://chat.example"), "1.0.0", "stable").Reason);
    }

    [Fact]
    public void A_malformed_checksum_or_version_is_refused()
    {
        var manifest = new RevitUpdateManifest
        {
            Channel = "stable",
            Version = "2.0.0",
            Installer = new RevitUpdateArtifact { Url = "/EvvaRel.exe", Sha256 = "abc" },
        };
        Assert.Equal("installer_invalid_sha256", manifest.Validate(new Uri("https://chat.example"), "1.0.0", "stable").Reason);
        // The checksum is still invalid here, yet the reason changes to invalid_version, so the
        // version is checked before the checksum.
        manifest.Version = "2.0";
        Assert.Equal("invalid_version", manifest.Validate(new Uri("https://chat.example"), "1.0.0", "stable").Reason);
    }
}

public class CompatibilityHttpTests
{
    [Fact]
    public async Task A_post_with_json_and_a_cookie_and_a_put_of_a_file_arrive_as_sent()
    {
        using var server = new LocalHttpServer(request => (request.Method == "POST" ? 201 : 200, "{\"ok\":true}"));
        using var client = new HttpClient();

        using var post = new HttpRequestMessage(HttpMethod.Post, new Uri(server.Origin + "/api/uploads/presign"));
        post.Headers.TryAddWithoutValidation("Cookie", "a=1; b=2");
        post.Content = new StringContent("{\"size\":3}", Encoding.UTF8, "application/json");
        using var created = await client.SendAsync(post);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal("{\"ok\":true}", await created.Content.ReadAsStringAsync());

        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        using (var put = new HttpRequestMessage(HttpMethod.Put, server.Origin + "/upload/key.png"))
        {
            put.Content = new StreamContent(File.OpenRead(file));
            put.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The length is set explicitly, and the server is expected to see exactly "3".
            put.Content.Headers.ContentLength = 3;
            using var uploaded = await client.SendAsync(put);
            Assert.True(uploaded.IsSuccessStatusCode);
        }

        // Runs after the using block has disposed the PUT request that streamed this file.
        File.Delete(file);
        // Requests are indexed in arrival order: the POST first, then the PUT.
        var (sentPost, sentPut) = (server.Requests[0], server.Requests[1]);
        Assert.Equal("a=1; b=2", sentPost.Headers["Cookie"]);
        // StringContent adds the charset parameter, so the expected header is longer than the
        // media type passed in.
        Assert.Equal("application/json; charset=utf-8", sentPost.Headers["Content-Type"]);
        Assert.Equal("{\"size\":3}", Encoding.UTF8.GetString(sentPost.Body));
        Assert.Equal("PUT", sentPut.Method);
        Assert.Equal("image/png", sentPut.Headers["Content-Type"]);
        Assert.Equal("3", sentPut.Headers["Content-Length"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, sentPut.Body);
    }

    [Fact]
    public async Task An_error_status_comes_back_as_a_response_and_a_transport_failure_throws()
    {
        using var server = new LocalHttpServer(_ => (404, "{\"error\":\"missing\"}"));
        using var client = new HttpClient();

        using var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri(server.Origin + "/nothing")));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // An error status comes back as an ordinary response, not an exception, and its body stays
        // readable.
        Assert.False(response.IsSuccessStatusCode);
        Assert.Equal("{\"error\":\"missing\"}", await response.Content.ReadAsStringAsync());

        // Failing to connect is reported as a WebException thrown from SendAsync, unlike the 404
        // above.
        await Assert.ThrowsAsync<WebException>(() => client.SendAsync(
            new HttpRequestMessage(HttpMethod.Get, new Uri("http://127.0.0.1:" + LocalHttpServer.FreePort() + "/"))));
    }
}
