using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using LanneVio.GitHub;
using LanneVio.Shared;
using LanneVio.Updater;
using LanneVio.ViewerHost;
using Microsoft.Extensions.DependencyInjection;

namespace LanneVio;

/// <summary>
/// The browser viewer, reading from GitHub and from a job-ad URL, and the update check.
/// </summary>
partial class MainForm
{
    private const string _viewerStyleFileName = "viewer.css";

    /// <summary>
    /// Starts (or reuses) the local viewer server on the viewer folder with the given one-time
    /// payloads and opens the page in the system browser.
    /// </summary>
    private async Task<bool> StartViewerServerAndOpenBrowser(
        string viewerDirectory,
        string relativeUrl,
        IDictionary<string, ViewerServer.InMemoryPayload>? payloads = null)
    {
        try
        {
            _viewerServer ??= _services.GetRequiredService<ViewerServer>();
            var baseUri = await _viewerServer.StartAsync(viewerDirectory, payloads);
            Process.Start(new ProcessStartInfo
            {
                FileName = new Uri(baseUri, relativeUrl).ToString(),
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the viewer");
            MessageBox.Show(string.Format(Localizer.Get("Msg_ViewerStartFailed"), ex.Message), Localizer.Get("Caption_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// The folder itself and its wwwroot, then the same for each parent folder up to the top.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidatePaths(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            yield break;
        }

        for (var directory = new DirectoryInfo(root); directory != null; directory = directory.Parent)
        {
            yield return directory.FullName;
            yield return Path.Combine(directory.FullName, _webRootFolderName);
        }
    }

    private void EnsureViewerStyleMenu()
    {
        _customizeViewerStyleToolStripMenuItem.Click -= CustomizeViewerStyleToolStripMenuItem_Click;
        _customizeViewerStyleToolStripMenuItem.Click += CustomizeViewerStyleToolStripMenuItem_Click;
    }

    /// <summary>
    /// Opens the viewer's style sheet in the program the system uses for it.
    /// </summary>
    private void CustomizeViewerStyleToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        var stylePath = Path.Combine(GetViewerDirectory(), _viewerStyleFileName);
        if (!File.Exists(stylePath))
        {
            MessageBox.Show(Localizer.Get("Msg_CouldNotFindViewerFile"), Localizer.Get("Msg_FileNotFound"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = stylePath,
            UseShellExecute = true
        });
    }

    private async void seEtterNyVersjonToolStripMenuItem_Click(object sender, EventArgs e)
    {
        _updateSearchManuallyTriggered = true;
        await CheckForUpdateAndOfferToDownload();
    }

    /// <summary>
    /// Checks Settings.UpdateManifestUrl and offers a newer version for download. The check at
    /// start speaks only when there is an update; a check from the Help menu reports every outcome.
    /// </summary>
    private async Task CheckForUpdateAndOfferToDownload()
    {
        var manual = _updateSearchManuallyTriggered;
        _updateSearchManuallyTriggered = false;
        var caption = Localizer.Get("Menu_CheckForUpdates");
        if (string.IsNullOrWhiteSpace(_updateManifestUrl))
        {
            if (manual)
            {
                MessageBox.Show(Localizer.Get("Msg_UpdateNotConfigured"), caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return;
        }

        try
        {
            var settings = _config.Settings;
            var result = await CustomUpdateChecker.CheckAsync(
                _updateManifestUrl,
                readVersionFile: () => Program.AppVersion,
                manifestPublicKeyPem: settings.UpdateManifestPublicKeyPem,
                requireSignedManifest: settings.RequireSignedUpdateManifest ?? true,
                allowedHosts: settings.UpdateManifestAllowedHosts);

            if (result.Status == CustomUpdateCheckStatus.UpdateAvailable && result.Asset?.Url is { } assetUrl)
            {
                if (MessageBox.Show(string.Format(Localizer.Get("Msg_UpdateAvailable"), result.Latest, result.Current), caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                var destPath = Path.Combine(_defaultDocumentsPath, Path.GetFileName(new Uri(assetUrl).LocalPath));
                using var http = CustomUpdateChecker.CreateHttp();
                await CustomUpdateChecker.DownloadWithSha256Async(http, assetUrl, result.Asset.Sha256, destPath);
                MessageBox.Show(string.Format(Localizer.Get("Msg_UpdateDownloaded"), destPath), caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (manual)
            {
                var message = result.Status == CustomUpdateCheckStatus.UpToDate
                    ? string.Format(Localizer.Get("Msg_UpdateUpToDate"), result.Current)
                    : string.Format(Localizer.Get("Msg_UpdateCouldNotVerify"), result.Source);
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Update check failed: {Err}", ex.Message);
            if (manual)
            {
                MessageBox.Show(string.Format(Localizer.Get("Msg_UpdateCheckFailed"), ex.Message), caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// The mode and user name come from the settings, the password and token from the store.
    /// </summary>
    private GitHubCredentials GetGitHubCredentials()
    {
        var secrets = _gitHubCredentialStore.Load();
        return new GitHubCredentials(
            GitHubAuthModeParser.Parse(_config.Settings.GitHubAuthMode),
            _config.Settings.GitHubUsername,
            secrets.Password,
            secrets.Token);
    }

    /// <summary>
    /// Lets the user pick a .json file in one of their GitHub repositories and returns its text, or
    /// null when the user cancels or the read fails (the failure is shown).
    /// </summary>
    private async Task<string?> BrowseAndTryReadResumeFromGitHubAsync(CancellationToken cancellationToken = default)
    {
        var credentials = GetGitHubCredentials();
        using var dialog = new GitHubBrowseDialog(_gitHubBrowserService, credentials);
        if (dialog.ShowDialog(this) != DialogResult.OK
            || dialog.SelectedRepository is not { } repository
            || dialog.SelectedPath is not { } path)
        {
            return null;
        }

        try
        {
            return await _gitHubBrowserService.ReadFileAsync(credentials, repository, path, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Failed to read {Path} from GitHub", path);
            MessageBox.Show(string.Format(Localizer.Get("Msg_GitHubReadFailed"), ex.Message), Localizer.Get("Caption_ReadFailed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Asks for the address of a job ad, fetches it and returns the page's text, or null when the
    /// user cancels or the fetch fails (the failure is shown).
    /// </summary>
    private async Task<string?> BrowseAndTryReadJobAdFromUrlAsync(CancellationToken cancellationToken = default)
    {
        var url = PromptForText(Localizer.Get("Menu_ReadJobAdFromUrl"), Localizer.Get("Label_JobAdUrl"), "https://");
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            using var client = _services.GetRequiredService<IHttpClientFactory>().CreateClient();
            using var response = await client.GetAsync(new Uri(url), cancellationToken);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync();
            return response.Content.Headers.ContentType?.MediaType?.Contains("html") == true ? ExtractPageText(text) : text;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Failed to read the job ad from {Url}", url);
            MessageBox.Show(string.Format(Localizer.Get("Msg_JobAdUrlReadFailed"), ex.Message), Localizer.Get("Caption_ReadFailed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// The visible text of an HTML page: scripts, styles and tags dropped, one block per line.
    /// </summary>
    private static string ExtractPageText(string html)
    {
        var text = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<(br|/p|/div|/li|/h\d|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
        return string.Join("\n", text.Split('\n')
            .Select(line => Regex.Replace(line, @"\s+", " ").Trim())
            .Where(line => line.Length > 0));
    }
}
