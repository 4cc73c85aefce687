// Stand-in for LanneVio's outside hosts, so that every job runs here without them. It stands in for:
//  - the AI provider APIs: OpenAI chat completions (and Azure OpenAI's deployment path), Anthropic
//    messages, Gemini generateContent and Ollama generate, answered in each API's reply shape with
//    content computed from the request;
//  - the GitHub REST API routes GitHubBrowserService calls, under /github/, over a local folder;
//  - the update server: a manifest signed with a key made here, and its asset, over https;
//  - the ProjectHelios crash-report server: POST /api/crash-reports, recorded to a file and the console;
//  - the licence server (LicenseCallHome.BaseUrl): every route under /licensing/ refuses;
//  - a job-ad web page: /job-ad.
// Start: dotnet run --project stubs/StandInServer -- --port 5199 --github-root <folder>
// (https on port + 1; --latest <version> sets the offered update; --data <folder> keeps keys and reports).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
var port = int.Parse(Option("port", "5199"));
var httpsPort = port + 1;
var gitHubRoot = Path.GetFullPath(Option("github-root", "."));
var dataDir = Path.GetFullPath(Option("data", Path.Combine(Path.GetTempPath(), "lannevio-stand-in")));
var latest = Option("latest", "99.0.0");
Directory.CreateDirectory(dataDir);

var signingKey = LoadOrCreateSigningKey(Path.Combine(dataDir, "update-signing-key.pem"));
var certificate = LoadOrCreateCertificate(Path.Combine(dataDir, "localhost.pfx"), Path.Combine(dataDir, "localhost.crt"));
var publicKeyPem = signingKey.ExportSubjectPublicKeyInfoPem();
File.WriteAllText(Path.Combine(dataDir, "update-public-key.pem"), publicKeyPem);
var updateBase = $"https://localhost:{httpsPort}/updates/";
var (asset, assetName) = (BuildAsset(latest), $"LanneVio-{latest}-win-x64.zip");
var manifest = BuildSignedManifest(latest, updateBase + assetName, Convert.ToHexString(SHA256.HashData(asset)), signingKey);
var crashLog = Path.Combine(dataDir, "crash-reports.ndjson");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

// AI providers: the prompt is every text the request carries; the reply is computed from it.
app.MapPost("/v1/chat/completions", async (HttpRequest request) => OpenAiReply(await ReadJson(request)));
app.MapPost("/openai/deployments/{deployment}/chat/completions", async (HttpRequest request) => OpenAiReply(await ReadJson(request)));
// Only string message content and the system text are read, and the usage numbers are
// whitespace-separated word counts. Anthropic also takes content as an array of blocks and counts
// tokens with its own tokenizer.
app.MapPost("/v1/messages", async (HttpRequest request) =>
{
    var body = await ReadJson(request);
    var prompt = body["system"] + "\n" + string.Join("\n", body["messages"]!.AsArray().Select(m => (string?)m!["content"]));
    var answer = Answer(prompt);
    return Results.Json(new
    {
        id = "msg_" + Guid.NewGuid().ToString("N"),
        type = "message",
        role = "assistant",
        model = (string?)body["model"],
        content = new[] { new { type = "text", text = answer } },
        stop_reason = "end_turn",
        usage = new { input_tokens = CountWords(prompt), output_tokens = CountWords(answer) }
    });
});
// The prompt comes from the contents parts alone, so a systemInstruction field is not read,
// whereas Gemini uses it.
app.MapPost("/v1beta/models/{modelAction}", async (string modelAction, HttpRequest request) =>
{
    if (!modelAction.EndsWith(":generateContent", StringComparison.Ordinal))
    {
        return Results.NotFound();
    }

    var body = await ReadJson(request);
    var prompt = string.Join("\n", body["contents"]!.AsArray().SelectMany(c => c!["parts"]!.AsArray()).Select(p => (string?)p!["text"]));
    var answer = Answer(prompt);
    return Results.Json(new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = answer } } }, finishReason = "STOP" } },
        usageMetadata = new { promptTokenCount = CountWords(prompt), candidatesTokenCount = CountWords(answer), totalTokenCount = CountWords(prompt) + CountWords(answer) }
    });
});
// This always answers with one object marked done, whatever the stream field says. Ollama streams
// line-by-line chunks unless stream is false.
app.MapPost("/api/generate", async (HttpRequest request) =>
{
    var body = await ReadJson(request);
    return Results.Json(new
    {
        model = (string?)body["model"],
        created_at = DateTimeOffset.UtcNow,
        response = Answer((string?)body["prompt"] ?? string.Empty),
        done = true
    });
});

// GitHub: <github-root>/<owner>/<repo>/... are the repositories; a request without credentials is refused.
var gitHub = app.MapGroup("/github").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers.Authorization.Count == 0
        ? Results.Json(new { message = "Requires authentication" }, statusCode: 401)
        : await next(context));
// Every repository is listed as private on branch main, in one unpaged list. GitHub reports each
// repository's own visibility and default branch, and pages this list.
gitHub.MapGet("/user/repos", () => Directory.GetDirectories(gitHubRoot)
    .SelectMany(owner => Directory.GetDirectories(owner))
    .Select(repo => new
    {
        name = Path.GetFileName(repo),
        full_name = Path.GetFileName(Path.GetDirectoryName(repo)) + "/" + Path.GetFileName(repo),
        @private = true,
        default_branch = "main"
    }));
// The branch is not resolved and is echoed back as the sha. Every level of the folder is listed,
// and entries carry only path and type. GitHub returns a real tree SHA, includes sha, mode and
// size, and lists only the top level unless recursive is asked for.
gitHub.MapGet("/repos/{owner}/{repo}/git/trees/{branch}", (string owner, string repo, string branch) =>
{
    var repoDir = Path.Combine(gitHubRoot, owner, repo);
    if (!Directory.Exists(repoDir))
    {
        return Results.Json(new { message = "Not Found" }, statusCode: 404);
    }

    var tree = Directory.EnumerateFileSystemEntries(repoDir, "*", SearchOption.AllDirectories)
        .Select(entry => new
        {
            path = Path.GetRelativePath(repoDir, entry).Replace('\\', '/'),
            type = Directory.Exists(entry) ? "tree" : "blob"
        });
    return Results.Json(new { sha = branch, tree, truncated = false });
});
// A directory path gives 404 here, while GitHub answers it with a listing of the directory's
// entries.
gitHub.MapGet("/repos/{owner}/{repo}/contents/{**path}", (string owner, string repo, string path, HttpRequest request) =>
{
    var repoDir = Path.GetFullPath(Path.Combine(gitHubRoot, owner, repo));
    var file = Path.GetFullPath(Path.Combine(repoDir, path));
    if (!file.StartsWith(repoDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
    {
        return Results.Json(new { message = "Not Found" }, statusCode: 404);
    }

    return request.Headers.Accept.ToString().Contains("raw", StringComparison.OrdinalIgnoreCase)
        ? Results.Text(File.ReadAllText(file), "application/vnd.github.raw")
        : Results.Json(new { name = Path.GetFileName(file), path, type = "file", encoding = "base64", content = Convert.ToBase64String(File.ReadAllBytes(file)) });
});

// Updates (over https on port + 1).
app.MapGet("/updates/manifest.json", () => Results.Text(manifest, "application/json"));
app.MapGet("/updates/" + assetName, () => Results.Bytes(asset, "application/zip", assetName));

// Crash reports: each report is kept as one line of crash-reports.ndjson and shown.
app.MapPost("/api/crash-reports", async (HttpRequest request) =>
{
    var report = (await ReadJson(request)).ToJsonString();
    Console.WriteLine("Crash report: " + report);
    await File.AppendAllTextAsync(crashLog, report + Environment.NewLine);
    return Results.Json(new { id = Guid.NewGuid() }, statusCode: 202);
});

// The licence server refuses everything.
app.Map("/licensing/{**route}", () =>
    Results.Json(new { error = "license_refused", message = "The stand-in licence server refuses every request." }, statusCode: 403));

app.MapGet("/job-ad", () => Results.Content(JobAdPage, "text/html; charset=utf-8"));

Console.WriteLine($"""
    LanneVio stand-in server on http://127.0.0.1:{port}/ and https://127.0.0.1:{httpsPort}/
      GitHub folder:        {gitHubRoot}
      Data folder:          {dataDir}
      TLS certificate:      {Path.Combine(dataDir, "localhost.crt")}
      Update manifest:      {updateBase}manifest.json (latest {latest})
      Crash reports:        {crashLog}
      Update public key (Settings__UpdateManifestPublicKeyPem):
    {publicKeyPem}
    """);
app.Run();

static async Task<JsonNode> ReadJson(HttpRequest request) =>
    await JsonNode.ParseAsync(request.Body) ?? new JsonObject();

// The deployment name in the Azure route is ignored and the model is read from the body. The token
// counts are word counts, unlike the provider's tokenizer counts.
static IResult OpenAiReply(JsonNode body)
{
    var prompt = string.Join("\n", body["messages"]!.AsArray().Select(m => (string?)m!["content"]));
    var answer = Answer(prompt);
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)body["model"] ?? "stand-in",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
        usage = new { prompt_tokens = CountWords(prompt), completion_tokens = CountWords(answer), total_tokens = CountWords(prompt) + CountWords(answer) }
    });
}

// The reply to a prompt:
//  - it asks to select catalog ids for a job ad ("selected"/"matchedIds" and objects with an id and
//    text): the ids whose text shares the most words with the rest of the prompt, best first, each with
//    a confidence relative to the best;
//  - it holds an instruction and CV data: the CV with the instruction applied in the plainest way;
//  - it lists validation issues ("- message [path]" lines): one suggestion per issue;
//  - otherwise: a short account of what the prompt holds.
static string Answer(string prompt)
{
    var catalog = Regex.Matches(prompt, @"\{[^{}]*""id""\s*:\s*""[^""]+""[^{}]*\}")
        .Select(match => (match.Value, Node: TryParse(match.Value)))
        .Where(item => item.Node is JsonObject)
        .Select(item => (item.Value, Id: (string)item.Node!["id"]!, Text: string.Join(" ", item.Node!.AsObject()
            .Where(p => p.Key != "id" && p.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String)
            .Select(p => (string)p.Value!))))
        .ToList();
    if (catalog.Any(item => item.Text.Length > 0) && (prompt.Contains("\"selected\"") || prompt.Contains("matchedIds")))
    {
        var adText = catalog.Aggregate(prompt, (text, item) => text.Replace(item.Value, " "));
        var adWords = Words(adText).ToHashSet();
        var scored = catalog
            .Select(item => (item.Id, Shared: Words(item.Text).Distinct().Count(adWords.Contains)))
            .Where(item => item.Shared > 0)
            .OrderByDescending(item => item.Shared)
            .ToList();
        var max = Regex.Match(prompt, @"(?i)\b(?:maks|max(?:imum)?)\.?\s+(\d+)");
        var chosen = scored.Take(max.Success ? int.Parse(max.Groups[1].Value) : scored.Count).ToList();
        var best = chosen.Count > 0 ? chosen[0].Shared : 1;
        var reply = new JsonObject
        {
            ["selected"] = new JsonArray(chosen.Select(item => (JsonNode)new JsonObject
            {
                ["id"] = item.Id,
                ["confidence"] = (int)Math.Round(100.0 * item.Shared / best)
            }).ToArray())
        };
        if (prompt.Contains("matchedIds"))
        {
            reply["matchedIds"] = new JsonArray(chosen.Select(item => (JsonNode)JsonValue.Create(item.Id)!).ToArray());
        }

        return reply.ToJsonString();
    }

    var task = Regex.Match(prompt, @"(?is)(?:Instruksjon|Instruction):\s*(?<instruction>.*?)\s*(?:CV-data|CV data):\s*(?<cv>.*)$");
    if (task.Success)
    {
        return ApplyInstruction(task.Groups["instruction"].Value, task.Groups["cv"].Value.Trim());
    }

    var issues = Regex.Matches(prompt, @"(?m)^- (?<message>.+?) \[(?<path>[^\]\r\n]*)\]\s*$");
    if (issues.Count > 0)
    {
        return $"{issues.Count} validation issue(s) found.\n" + string.Join("\n", issues.Select(issue =>
            $"- {issue.Groups["path"].Value}: {issue.Groups["message"].Value}. Correct this value in the JSON and validate again."));
    }

    var words = Words(prompt).ToList();
    var terms = words.Where(w => w.Length > 4).GroupBy(w => w).OrderByDescending(g => g.Count()).Take(5).Select(g => g.Key);
    return $"The input holds {words.Count} words in {prompt.Split('\n').Length} lines. Most frequent terms: {string.Join(", ", terms)}.";
}

// Upper or lower case, shortening to first sentences, or else the CV as it is.
static string ApplyInstruction(string instruction, string cv)
{
    var wanted = instruction.ToLowerInvariant();
    Func<string, string> change =
        Regex.IsMatch(wanted, "uppercase|upper case|store bokstaver|versaler") ? s => s.ToUpperInvariant()
        : Regex.IsMatch(wanted, "lowercase|lower case|små bokstaver") ? s => s.ToLowerInvariant()
        : Regex.IsMatch(wanted, "short|kort|summar|oppsummer|concise") ? s => Regex.Match(s, @"^.*?[.!?](?=\s|$)", RegexOptions.Singleline) is { Success: true } m ? m.Value : s
        : s => s;
    if (TryParse(cv) is JsonNode json)
    {
        return Transform(json, change).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    return string.Join("\n", cv.Split('\n').Select(line => change(line)));
}

static JsonNode Transform(JsonNode node, Func<string, string> change) => node switch
{
    JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, p.Value is null ? null : Transform(p.Value, change)))),
    JsonArray a => new JsonArray(a.Select(item => item is null ? null : Transform(item, change)).ToArray()),
    JsonValue v when v.GetValueKind() == JsonValueKind.String => JsonValue.Create(change((string)v!))!,
    _ => node.DeepClone()
};

static JsonNode? TryParse(string text)
{
    try
    {
        return JsonNode.Parse(text);
    }
    catch (JsonException)
    {
        return null;
    }
}

static IEnumerable<string> Words(string text) =>
    Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}#+]{3,}").Select(m => m.Value);

static int CountWords(string text) => Regex.Matches(text, @"\S+").Count;

static RSA LoadOrCreateSigningKey(string path)
{
    var rsa = RSA.Create(2048);
    if (File.Exists(path))
    {
        rsa.ImportFromPem(File.ReadAllText(path));
    }
    else
    {
        File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem());
    }

    return rsa;
}

// A self-signed certificate for localhost and 127.0.0.1, kept in the data folder (pfx and PEM).
static X509Certificate2 LoadOrCreateCertificate(string pfxPath, string crtPath)
{
    if (!File.Exists(pfxPath))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pfx));
        File.WriteAllText(crtPath, created.ExportCertificatePem());
    }

    return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
}

static byte[] BuildAsset(string version)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(zip.CreateEntry("README.txt").Open()))
    {
        writer.Write($"LanneVio {version}: update package from the stand-in server.");
    }

    return buffer.ToArray();
}

// Signs the bytes LanneVio's UpdateManifestVerifier rebuilds: the same fields, camelCase, in
// declaration order, with Released as "yyyy-MM-ddTHH:mm:ssZ".
static string BuildSignedManifest(string version, string assetUrl, string sha256, RSA key)
{
    var now = DateTimeOffset.UtcNow;
    var released = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, TimeSpan.Zero);
    var payload = new ManifestPayload("lannevio", "stable", version, "0.0.0", false,
        released.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        null, [new AssetPayload("windows", "x64", "zip", assetUrl, sha256)], null);
    var camelCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    var signature = key.SignData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, camelCase)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var manifest = JsonSerializer.SerializeToNode(payload, camelCase)!.AsObject();
    manifest["released"] = released.ToString("o");
    manifest["signatureAlg"] = "RS256";
    manifest["keyId"] = "stand-in";
    manifest["signature"] = Convert.ToBase64String(signature);
    return manifest.ToJsonString();
}

partial class Program
{
    private const string JobAdPage = """
        <!DOCTYPE html>
        <html lang="en"><head><meta charset="utf-8"><title>Senior .NET developer</title>
        <style>body{font-family:sans-serif;max-width:700px;margin:2em auto}</style></head>
        <body>
        <h1>Senior .NET developer</h1>
        <p>We are looking for an experienced developer to build and maintain desktop and web applications in C# and .NET.</p>
        <h2>Responsibilities</h2>
        <ul><li>Develop Windows Forms and ASP.NET Core applications</li><li>Design REST APIs and SQL databases</li><li>Take part in code reviews and mentoring</li></ul>
        <h2>Requirements</h2>
        <ul><li>Five years of experience with C#, .NET and SQL</li><li>Experience with Azure, Git and continuous integration</li><li>Good communication skills in English or Norwegian</li></ul>
        </body></html>
        """;
}

internal sealed record ManifestPayload(string? AppId, string? Channel, string? Latest, string? MinSupported, bool? Critical,
    string? Released, string? NotesUrl, List<AssetPayload>? Assets, List<object>? Variants);

internal sealed record AssetPayload(string? Os, string? Arch, string? Kind, string? Url, string? Sha256);
