/*
 * Tests the local viewer server, the GitHub browser service and the update checker and updater
 * against in-process HTTP endpoints. The viewer tests start ViewerServer with one in-memory
 * payload bound to a token. One checks the page and one-time payload delivery, and another calls
 * the internal payload store through reflection. The GitHub test runs an HttpListener on a free
 * loopback port and gets the service from the application's own host. It records each
 * Authorization header. The update tests sign a manifest with a fresh RSA key and serve it through
 * a custom message handler.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanneVio.GitHub;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using LanneVio.Updater;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace LanneVio.Tests;

public class ViewerGitHubUpdaterTests
{
    [Fact]
    public async Task Viewer_serves_the_page_and_a_payload_once_to_its_token()
    {
        var server = new ViewerServer();
        var payloads = new Dictionary<string, ViewerServer.InMemoryPayload>
        {
            ["abc.json"] = new(Encoding.UTF8.GetBytes("{\"basics\":{\"name\":\"Kari\"}}"), "tok")
        };
        var baseUri = await server.StartAsync(Path.Combine(AppContext.BaseDirectory, "wwwroot"), payloads);
        try
        {
            using var http = new HttpClient { BaseAddress = baseUri };
            var page = await http.GetAsync("viewer.html?data=abc.json&t=tok");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("autoprint", await page.Content.ReadAsStringAsync());

            // Without the token, or with the wrong one, the payload is refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("abc.json")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("abc.json?t=wrong")).StatusCode);
            var first = await http.GetAsync("abc.json?t=tok");
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Contains("Kari", await first.Content.ReadAsStringAsync());
            // The first request with the right token consumes the payload, so a second identical
            // request finds nothing.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("abc.json?t=tok")).StatusCode);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public void Viewer_payload_store_finds_a_payload_by_its_token_when_no_name_is_given()
    {
        var payload = new ViewerServer.InMemoryPayload(Encoding.UTF8.GetBytes("{}"), "tok");
        // ViewerPayloadStore is not public, so it is found by name and built with the same
        // dictionary shape the server takes.
        var storeType = typeof(ViewerServer).Assembly.GetType("LanneVio.ViewerHost.ViewerPayloadStore", throwOnError: true)!;
        var store = Activator.CreateInstance(storeType, new Dictionary<string, ViewerServer.InMemoryPayload> { ["abc.json"] = payload });

        // Consume is given a null name and only the token; the tuple cast relies on it returning a
        // status code and the payload.
        var (status, served) = ((int, ViewerServer.InMemoryPayload?))storeType.GetMethod("Consume")!.Invoke(store, new object?[] { null, "tok" })!;

        Assert.Equal(200, status);
        Assert.Same(payload, served);
    }

    [Fact]
    public async Task GitHub_service_as_the_start_registers_it_lists_repositories_and_json_files_and_reads_a_file_with_the_token()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released so the
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        // The prefix matches the GitHubApiBaseUrl given to AppConfig below, so every service call
        // lands on this listener.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        listener.Start();
        var authorizations = new List<string?>();
        var serving = Task.Run(async () =>
        {
            // Exactly three requests are answered, one for each service call; awaiting this task
            // later only completes once all three have arrived.
            for (var i = 0; i < 3; i++)
            {
                var context = await listener.GetContextAsync();
                authorizations.Add(context.Request.Headers["Authorization"]);
                var path = context.Request.Url.AbsolutePath;
                // The tree holds a directory, a JSON blob and a Markdown blob, so only
                // docs/resume.json should come back as a JSON file.
                var body = path switch
                {
                    "/api/user/repos" => "[{\"full_name\":\"kari/cv\",\"default_branch\":\"main\"}]",
                    "/api/repos/kari/cv/git/trees/main" => "{\"tree\":[{\"path\":\"docs\",\"type\":\"tree\"},{\"path\":\"docs/resume.json\",\"type\":\"blob\"},{\"path\":\"README.md\",\"type\":\"blob\"}]}",
                    "/api/repos/kari/cv/contents/docs/resume.json" => "{\"basics\":{}}",
                    _ => null
                };
                // Any path outside the three known ones gets 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });

        // The service as the start registers it, with the API address from the settings.
        var config = new AppConfig(new AppSettings { GitHubApiBaseUrl = $"http://127.0.0.1:{port}/api/" });
        // BuildHost is private and static on Program, so it is called through reflection to get
        // the real service registrations with this test's settings.
        using var host = (IHost)typeof(MainForm).Assembly.GetType("LanneVio.Program", throwOnError: true)!
            .GetMethod("BuildHost", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [Array.Empty<string>(), new SC.Module.Logger.Logger(), config, new LicenseManager()])!;
        var service = host.Services.GetRequiredService<GitHubBrowserService>();
        var credentials = new GitHubCredentials(GitHubAuthMode.Token, null, null, "secret-token");

        var repository = Assert.Single(await service.ListRepositoriesAsync(credentials));
        Assert.Equal(new[] { "docs/resume.json" }, await service.ListJsonFilesAsync(credentials, repository));
        Assert.Equal("{\"basics\":{}}", await service.ReadFileAsync(credentials, repository, "docs/resume.json"));
        await serving;
        // Each recorded request must have carried the token from the credentials as a Bearer
        // header.
        Assert.All(authorizations, value => Assert.Equal("Bearer secret-token", value));
    }

    /// <summary>
    /// The cases show that "Password" gives UsernamePassword, that a padded lowercase "token" still
    /// gives Token, and that null or an unrecognised value gives None.
    /// </summary>
    [Theory]
    [InlineData("Password", GitHubAuthMode.UsernamePassword)]
    [InlineData(" token ", GitHubAuthMode.Token)]
    [InlineData(null, GitHubAuthMode.None)]
    [InlineData("Oauth", GitHubAuthMode.None)]
    public void GitHub_auth_mode_setting_is_parsed(string? setting, GitHubAuthMode expected)
    {
        Assert.Equal(expected, GitHubAuthModeParser.Parse(setting));
    }

    /// <summary>
    /// The installed version is 1.0.0, so 2.0.0 is offered and 0.9.0 is up to date. A tampered
    /// manifest must fail verification whatever the version. Running under en-US and nb-NO checks
    /// that the canonical bytes do not depend on the culture.
    /// </summary>
    [Theory]
    [InlineData("en-US", "2.0.0", false, CustomUpdateCheckStatus.UpdateAvailable)]
    [InlineData("nb-NO", "2.0.0", false, CustomUpdateCheckStatus.UpdateAvailable)]
    [InlineData("nb-NO", "0.9.0", false, CustomUpdateCheckStatus.UpToDate)]
    [InlineData("en-US", "2.0.0", true, CustomUpdateCheckStatus.CouldNotVerify)]
    public async Task Update_check_accepts_a_signed_manifest_and_offers_only_a_newer_version(
        string culture, string latest, bool tamper, CustomUpdateCheckStatus expected)
    {
        var manifest = new UpdateManifest
        {
            AppId = "lannevio",
            Latest = latest,
            Released = new DateTimeOffset(2026, 4, 18, 6, 21, 9, TimeSpan.Zero),
            SignatureAlg = "RS256",
            Assets = new List<UpdateAsset>
            {
                new() { Os = "windows", Arch = "x64", Kind = "zip", Url = "https://updates.test/LanneVio.zip", Sha256 = "AB12" }
            }
        };
        using var rsa = new RSACryptoServiceProvider(2048);
        var previousCulture = CultureInfo.CurrentCulture;
        try
        {
            // The payload is built and signed under the invariant culture; verification later runs
            // under the test culture, so both must yield the same bytes.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The signer signs the verifier's own canonical bytes (an internal method).
            var payload = (byte[])typeof(UpdateManifestVerifier)
                .GetMethod("BuildCanonicalPayload", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { manifest })!;
            // SHA-256 with PKCS#1 v1.5 padding matches the RS256 named in SignatureAlg.
            manifest.Signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            if (tamper)
            {
                // The asset URL is changed after signing, so the signed bytes no longer match the
                // manifest that is served.
                manifest.Assets[0].Url = "https://updates.test/Other.zip";
            }

            var pem = new StringWriter();
            // Only the public half of the key is written as PEM, which is what the checker gets to
            // verify with.
            new PemWriter(pem).WriteObject(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
            var json = JsonSerializer.Serialize(manifest);

            CultureInfo.CurrentCulture = new CultureInfo(culture);
            using var http = new HttpClient(new ManifestHandler(json));
            var result = await CustomUpdateChecker.CheckAsync(
                "https://updates.test/manifest.json",
                readVersionFile: () => "1.0.0",
                manifestPublicKeyPem: pem.ToString(),
                allowedHosts: new[] { "updates.test" },
                httpClient: http);

            Assert.Equal(expected, result.Status);
        }
        finally
        {
            CultureInfo.CurrentCulture = previousCulture;
        }
    }

    [Fact]
    public async Task Custom_domain_update_fails_when_the_download_fails()
    {
        // A random file name in the temp folder keeps the destination unique for each run.
        var destPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // Nothing is expected to answer on loopback port 1, so the download fails and the
        // HttpRequestException must reach the caller.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => CustomDomainUpdater.UpdateCustomDomainAsync("https://127.0.0.1:1/LanneVio.zip", "AB12", destPath));
    }

    /// <summary>
    /// Answers every request with 200 and the same manifest JSON, whatever the URL, so the update
    /// check never touches the network.
    /// </summary>
    private sealed class ManifestHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
