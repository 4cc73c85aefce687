using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LanneVio.GitHub;

/// <summary>
/// A repository the user can read: "owner/name" and the branch its files are read from.
/// </summary>
public sealed record GitHubRepository(string FullName, string DefaultBranch)
{
    public override string ToString() => FullName;
}

/// <summary>
/// Reads the user's repositories and their JSON files through the GitHub REST API. The typed
/// HttpClient's BaseAddress is the API root (https://api.github.com/ unless set otherwise).
/// </summary>
public sealed class GitHubBrowserService
{
    private readonly HttpClient _httpClient;

    public GitHubBrowserService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// GET user/repos: the repositories the credentials can read (first 100, latest updated first).
    /// </summary>
    public async Task<IReadOnlyList<GitHubRepository>> ListRepositoriesAsync(GitHubCredentials credentials, CancellationToken cancellationToken = default)
    {
        using var document = await GetJsonAsync(credentials, "user/repos?per_page=100&sort=updated", cancellationToken);
        return document.RootElement.EnumerateArray()
            .Select(repo => new GitHubRepository(
                repo.GetProperty("full_name").GetString() ?? string.Empty,
                repo.TryGetProperty("default_branch", out var branch) ? branch.GetString() ?? "main" : "main"))
            .ToList();
    }

    /// <summary>
    /// GET repos/{owner}/{repo}/git/trees/{branch}?recursive=1: the paths of every .json file.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListJsonFilesAsync(GitHubCredentials credentials, GitHubRepository repository, CancellationToken cancellationToken = default)
    {
        using var document = await GetJsonAsync(
            credentials,
            $"repos/{repository.FullName}/git/trees/{Uri.EscapeDataString(repository.DefaultBranch)}?recursive=1",
            cancellationToken);
        return document.RootElement.GetProperty("tree").EnumerateArray()
            .Where(entry => entry.GetProperty("type").GetString() == "blob")
            .Select(entry => entry.GetProperty("path").GetString() ?? string.Empty)
            .Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// GET repos/{owner}/{repo}/contents/{path} as raw content: the file's text.
    /// </summary>
    public async Task<string> ReadFileAsync(GitHubCredentials credentials, GitHubRepository repository, string path, CancellationToken cancellationToken = default)
    {
        var escapedPath = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        using var request = CreateRequest(
            credentials,
            $"repos/{repository.FullName}/contents/{escapedPath}?ref={Uri.EscapeDataString(repository.DefaultBranch)}",
            "application/vnd.github.raw");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    private async Task<JsonDocument> GetJsonAsync(GitHubCredentials credentials, string relativeUrl, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(credentials, relativeUrl, "application/vnd.github+json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// GitHub refuses requests without a User-Agent. A token is sent as a bearer token, user name
    /// and password as basic authentication.
    /// </summary>
    private static HttpRequestMessage CreateRequest(GitHubCredentials credentials, string relativeUrl, string accept)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
        request.Headers.UserAgent.ParseAdd("LanneVio");
        request.Headers.Accept.ParseAdd(accept);
        request.Headers.Authorization = credentials.AuthMode switch
        {
            GitHubAuthMode.Token => new AuthenticationHeaderValue("Bearer", credentials.Token),
            GitHubAuthMode.UsernamePassword => new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Password}"))),
            _ => null
        };
        return request;
    }
}
