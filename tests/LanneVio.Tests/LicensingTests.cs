/*
 * Holds the shared sandbox for per-user data and checks licensing. The cases cover trial start,
 * expiry and clock rollback, and repair of the two trial-state copies. They also cover refusal of
 * made-up paid licence files and fetching server messages once per installation. LicensingTests
 * builds one LicenseManager per case over a unique temp folder, a pass-through protector and an
 * in-memory store. The trial state is therefore plain camel-case JSON, kept both as a file and as
 * a base64 store value named TrialState. UserDataSandbox redirects the per-user folder for its
 * lifetime, and StartListener provides a loopback server on a free port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.Platform;
using LanneVio.Shared;
using Xunit;

namespace LanneVio.Tests;

/// <summary>
/// Tests that read or write the per-user data folder run one at a time with it pointed at a temp
/// folder (XDG_CONFIG_HOME, which Mono's ApplicationData follows).
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserDataCollection
{
    /// <summary>
    /// This name ties the definition to the Collection attributes on the classes that use the
    /// sandbox.
    /// </summary>
    public const string Name = "Per-user data folder";
}

internal sealed class UserDataSandbox : IDisposable
{
    /// <summary>
    /// Captured as the instance is built, before the constructor overwrites the variable, so
    /// Dispose can restore the earlier value, including null when none was set.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public UserDataSandbox()
    {
        Root = Path.Combine(Path.GetTempPath(), "lannevio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public string Root { get; }

    /// <summary>
    /// The app's folder under the redirected root, where the installation id file is written and
    /// read.
    /// </summary>
    public string AppFolder => Path.Combine(Root, "Cynomex Consulting", "LanneVio");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        // The variable is restored before the delete, so it never points at a missing folder.
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// An HttpListener on 127.0.0.1 at a free port, with its base address ending in "/".
    /// </summary>
    public static HttpListener StartListener(out Uri baseAddress)
    {
        // Binding port 0 lets the operating system choose a free port; the probe is then stopped
        // so HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseAddress = new Uri($"http://127.0.0.1:{port}/");
        var listener = new HttpListener();
        listener.Prefixes.Add(baseAddress.ToString());
        listener.Start();
        return listener;
    }
}

public class LicensingTests : IDisposable
{
    /// <summary>
    /// Used for trial state and licence files, so their property names are camel case, the form
    /// these cases expect the manager to read and write.
    /// </summary>
    private static readonly JsonSerializerOptions _camelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lannevio-licensing-" + Guid.NewGuid().ToString("N"));
    private readonly MemoryStateStore _store = new();
    private readonly LicenseManager _manager;

    public LicensingTests()
    {
        // Every call within one case shares this folder and store, so a later LoadLicense sees
        // what an earlier one wrote.
        _manager = new LicenseManager(_dir, new PlainProtector(), _store);
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private string TrialPath => Path.Combine(_dir, Filenames.TrialStateFileName);

    private string PaidPath => Path.Combine(_dir, Filenames.PaidLicenseFileName);

    [Fact]
    public void A_first_load_starts_a_trial()
    {
        // The argument is the trial length in days; with nothing stored, the load starts a trial,
        // writes both copies and sets expiry to today plus 14 in UTC.
        var result = _manager.LoadLicense(14);

        Assert.Equal(LicenseStatus.TrialActive, result.Status);
        var context = Assert.IsType<LicenseContext>(result.Context);
        Assert.True(context.IsTrial);
        Assert.Equal("Trial", context.LicenseTypeName);
        // Trials include the assistant module, while None never counts as included.
        Assert.True(context.IsModuleIncluded(nameof(EnumAppModules.CognitiveAssistant)));
        Assert.False(context.IsModuleIncluded(nameof(EnumAppModules.None)));
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow).AddDays(14), ReadState(File.ReadAllBytes(TrialPath)).ExpiresAt);
        Assert.False(string.IsNullOrEmpty(_store.Read("TrialState")));
    }

    [Theory]
    [InlineData(-1, 0, "Trial_Error_Expired")]
    [InlineData(10, 60, "Trial_Error_ClockBack")]
    public void An_expired_trial_or_a_clock_set_back_fails_with_its_message(int expiresInDays, int lastSeenInMinutes, string reasonKey)
    {
        var now = DateTime.UtcNow;
        // Both copies agree, so only the dates decide the outcome.
        WriteBothCopies(new TrialState
        {
            InstalledAt = now.AddDays(-20),
            ExpiresAt = DateOnly.FromDateTime(now).AddDays(expiresInDays),
            LastSeen = now.AddMinutes(lastSeenInMinutes)
        });

        var result = _manager.LoadLicense(14);

        Assert.Equal(LicenseStatus.TrialExpired, result.Status);
        Assert.Null(result.Context);
        Assert.Equal(ResourceHelper.R(reasonKey), result.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_lost_copy_of_the_trial_state_is_restored_from_the_other(bool fileKept)
    {
        var now = DateTime.UtcNow;
        var expiresAt = DateOnly.FromDateTime(now).AddDays(3);
        // Installed 11 days ago, 3 days left and last seen an hour back: a running trial.
        var bytes = Protect(new TrialState { InstalledAt = now.AddDays(-11), ExpiresAt = expiresAt, LastSeen = now.AddHours(-1) });
        Directory.CreateDirectory(_dir);
        // Only one copy is written, and the load must rebuild the other from it, as the last two
        // assertions check.
        if (fileKept) File.WriteAllBytes(TrialPath, bytes);
        else _store.Write("TrialState", Convert.ToBase64String(bytes));

        var result = _manager.LoadLicense(14);

        Assert.Equal(LicenseStatus.TrialActive, result.Status);
        Assert.Equal(expiresAt, ReadState(File.ReadAllBytes(TrialPath)).ExpiresAt);
        Assert.Equal(expiresAt, ReadState(Convert.FromBase64String(_store.Read("TrialState")!)).ExpiresAt);
    }

    [Fact]
    public void A_made_up_paid_licence_file_is_refused_at_install_and_at_load_and_the_trial_goes_on()
    {
        var madeUp = WriteLicenceFile("made-up", "L-1");

        var install = _manager.InstallPaidLicense(madeUp);
        // Right after the failed install the trial still runs, because nothing was written to the
        // paid path.
        var next = _manager.LoadLicense(14);
        // Copying the file into place skips install, so the load itself must check it and report
        // PaidInvalid together with the file's path.
        File.Copy(madeUp, PaidPath);
        var result = _manager.LoadLicense(14);

        Assert.False(install.Success);
        Assert.Contains("prod-2025-01", install.Error);
        Assert.Equal(LicenseStatus.TrialActive, next.Status);
        Assert.Equal(LicenseStatus.PaidInvalid, result.Status);
        Assert.Null(result.Context);
        Assert.Equal(PaidPath, result.PaidLicensePath);
        Assert.Contains("prod-2025-01", result.Message);
    }

    [Theory]
    [InlineData("this is not a licence")]
    [InlineData("{\"product\":\"LanneVio\"}")]
    [InlineData("{\"product\":\"Other\",\"licenseId\":\"X\",\"signature\":\"abc\"}")]
    public void Installing_a_file_that_is_no_licence_fails_and_leaves_the_installed_one(string content)
    {
        File.Copy(WriteLicenceFile("installed", "L-1"), PaidPath);
        var installed = File.ReadAllText(PaidPath);
        var bad = Path.Combine(_dir, "bad.lannevio-license");
        File.WriteAllText(bad, content);

        var install = _manager.InstallPaidLicense(bad);

        Assert.False(install.Success);
        Assert.Equal(ResourceHelper.R("License_Error_NotALicenseFile"), install.Error);
        Assert.Equal(installed, File.ReadAllText(PaidPath));
        // No extra copy sits beside the paid file, so the failed install wrote nothing under that
        // name.
        Assert.Single(Directory.GetFiles(_dir, Filenames.PaidLicenseFileName + "*"));
    }

    private string WriteLicenceFile(string name, string licenseId)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, name + ".lannevio-license");
        // The licence type is stored as its integer value.
        File.WriteAllText(path, JsonSerializer.Serialize(new LicenseFile
        {
            LicenseType = (int)LicenseType.Full,
            Customer = "Test AS",
            LicenseId = licenseId,
            ValidUntil = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(365),
            EnabledModules = ["CognitiveAssistant"],
            Signature = "c2lnbmF0dXJl"
        }, _camelCase));
        return path;
    }

    private void WriteBothCopies(TrialState state)
    {
        var bytes = Protect(state);
        Directory.CreateDirectory(_dir);
        File.WriteAllBytes(TrialPath, bytes);
        _store.Write("TrialState", Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Writes plain JSON bytes, matching PlainProtector, which returns data unchanged.
    /// </summary>
    private static byte[] Protect(TrialState state) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state, _camelCase));

    private static TrialState ReadState(byte[] bytes) => JsonSerializer.Deserialize<TrialState>(bytes, _camelCase)!;

    /// <summary>
    /// Keeps the trial state readable in the test and off the user's DPAPI keys.
    /// </summary>
    private sealed class PlainProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data, byte[]? optionalEntropy) => data;

        public byte[] Unprotect(byte[] protectedData, byte[]? optionalEntropy) => protectedData;
    }

    /// <summary>
    /// Stands for the user's registry.
    /// </summary>
    private sealed class MemoryStateStore : IExternalStateStore
    {
        private readonly Dictionary<string, string> _values = new();

        /// <summary>
        /// A missing name reads as null, the empty state from which a first load starts.
        /// </summary>
        public string? Read(string name) => _values.TryGetValue(name, out var value) ? value : null;

        public void Write(string name, string value) => _values[name] = value;
    }
}

[Collection(UserDataCollection.Name)]
public class ClientLicenseMessageTests
{
    [Fact]
    public async Task A_paid_licence_gets_the_server_messages_for_its_installation_once()
    {
        using var sandbox = new UserDataSandbox();
        using var listener = UserDataSandbox.StartListener(out var baseAddress);
        var requests = new List<string>();
        var serving = Task.Run(async () =>
        {
            // Answers exactly two requests, matching the two paid fetches; the trial context is
            // expected not to call the server at all.
            for (var i = 0; i < 2; i++)
            {
                var http = await listener.GetContextAsync();
                requests.Add(http.Request.RawUrl);
                // The second message targets another installation id, and the client must drop it.
                var body = Encoding.UTF8.GetBytes(
                    "{\"messages\":[{\"id\":\"m1\",\"title\":\"Renewal\",\"body\":\"Renew soon.\"},"
                    + "{\"id\":\"m2\",\"title\":\"Elsewhere\",\"installationId\":\"other\"}]}");
                http.Response.ContentType = "application/json";
                await http.Response.OutputStream.WriteAsync(body, 0, body.Length);
                http.Response.Close();
            }
        });
        var service = new ClientLicenseMessageService(
            new LicenseCallHomeSettings { Enabled = true, Mode = LicenseCallHomeMode.Enforced, BaseUrl = baseAddress.ToString() },
            logger: null);
        // The paid context carries the licence key that appears in the query, while the trial
        // context has none.
        var paid = new LicenseContext(LicenseType.Full, "LIC-7", "Test AS", DateOnly.FromDateTime(DateTime.UtcNow).AddDays(30), ["CognitiveAssistant"]);
        var trial = new LicenseContext(LicenseType.Trial, string.Empty, string.Empty, DateOnly.FromDateTime(DateTime.UtcNow), []);

        Assert.Empty(await service.GetPendingMessagesAsync(trial));
        var first = await service.GetPendingMessagesAsync(paid);
        // Marking the first batch as shown makes the second fetch return nothing, even though the
        // server sends the same messages again.
        service.MarkMessagesAsShown(first);
        var second = await service.GetPendingMessagesAsync(paid);
        await serving;

        var message = Assert.Single(first);
        Assert.Equal("Renewal", message.Title);
        Assert.Equal("Renew soon.", message.Body);
        Assert.Empty(second);
        // The service creates the installation id in the sandboxed folder, and the same id must
        // appear in the query it sent.
        var installationId = JsonDocument.Parse(File.ReadAllText(Path.Combine(sandbox.AppFolder, "installation-id.json"))).RootElement.GetProperty("installationId").GetString();
        Assert.Equal($"/v1/licenses/messages?licenseKey=LIC-7&productCode=LanneVio&installationId={installationId}", requests[0]);
    }
}
