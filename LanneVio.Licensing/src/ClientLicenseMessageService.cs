/*
 * Fetches licence messages from the call-home server for a non-trial licence and hides any that
 * this machine has already shown. GetPendingMessagesAsync obtains the installation id and queries
 * the messages endpoint. It parses JSON that may arrive in several shapes and with several field
 * names, then drops items whose suppression key is in the local store. MarkMessagesAsShown adds
 * keys to that same store, so a caller shows the pending messages and then marks them. The key
 * built during parsing is what links the two calls.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanneVio.Abstractions;

namespace LanneVio.Licensing;

/// <summary>
/// InstallationId holds the item's own installationId field, not the local id, and is null when the
/// item had none.
/// </summary>
public sealed record ClientLicenseMessage(
    string SuppressionKey,
    string? MessageId,
    string Title,
    string Body,
    string? Severity,
    string InstallationId);

public sealed class ClientLicenseMessageService
{
    /// <summary>
    /// Default name of the local file passed to the suppression store.
    /// </summary>
    private const string _defaultSuppressionFileName = "sentinelcore-client-messages.json";
    private readonly LicenseCallHomeSettings _settings;
    private readonly IAppLogger? _logger;
    private readonly Func<HttpClient>? _httpClientFactory;
    /// <summary>
    /// Shared by both public methods; each call reloads it, so keys saved by MarkMessagesAsShown
    /// affect the next fetch.
    /// </summary>
    private readonly ClientMessageSuppressionStore _suppressionStore;

    public ClientLicenseMessageService(
        LicenseCallHomeSettings settings,
        IAppLogger? logger,
        Func<HttpClient>? httpClientFactory = null,
        string suppressionFileName = _defaultSuppressionFileName)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _suppressionStore = new ClientMessageSuppressionStore(suppressionFileName);
    }

    public async Task<IReadOnlyList<ClientLicenseMessage>> GetPendingMessagesAsync(LicenseContext? license, CancellationToken cancellationToken = default)
    {
        // No network call is made when call-home is disabled, the licence is missing or a trial,
        // or the licence id is blank.
        if (!_settings.IsEnabled()
            || license is null
            || license.IsTrial
            || string.IsNullOrWhiteSpace(license.LicenseId))
        {
            return Array.Empty<ClientLicenseMessage>();
        }

        try
        {
            // The id is both sent in the query and used to filter items whose installationId
            // targets another installation.
            var installationId = InstallationIdStore.LoadOrCreate(_settings.InstallationIdFileName);
            using var httpClient = CreateHttpClient();
            using var response = await httpClient.GetAsync(
                BuildMessagesRequestUri(license.LicenseId, installationId),
                cancellationToken).ConfigureAwait(false);
            // A non-success status throws here and ends in the catch below, giving an empty list.
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var messages = await ParseMessagesAsync(stream, installationId, cancellationToken).ConfigureAwait(false);
            var suppressedKeys = _suppressionStore.Load();

            // Suppressed keys are compared with the comparer of whatever set Load returns.
            return [.. messages.Where(message => !suppressedKeys.Contains(message.SuppressionKey))];
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and turned into an empty result
            // rather than propagated.
            _logger?.LogWarning("Henting av SentinelCore-meldinger feilet for lisens {LicenseId}: {Message}", license.LicenseId, ex.Message);
            return Array.Empty<ClientLicenseMessage>();
        }
    }

    public void MarkMessagesAsShown(IEnumerable<ClientLicenseMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);

        var suppressedKeys = _suppressionStore.Load();
        // Copying into an ordinal set collapses duplicate keys before the whole set is written
        // back.
        var updated = new HashSet<string>(suppressedKeys, StringComparer.Ordinal);
        foreach (var message in messages)
        {
            updated.Add(message.SuppressionKey);
        }

        _suppressionStore.Save(updated);
    }

    private static async Task<List<ClientLicenseMessage>> ParseMessagesAsync(
        Stream stream,
        string installationId,
        CancellationToken cancellationToken)
    {
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // A bare array, or an object carrying a "messages" or "items" array, is accepted; anything
        // else yields default, whose Undefined kind triggers the empty return below.
        var arrayElement = root.ValueKind switch
        {
            JsonValueKind.Array => root,
            JsonValueKind.Object when TryGetArrayProperty(root, out var arrayProperty) => arrayProperty,
            _ => default
        };

        if (arrayElement.ValueKind != JsonValueKind.Array)
        {
            return new List<ClientLicenseMessage>();
        }

        var messages = new List<ClientLicenseMessage>();
        foreach (var item in arrayElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A missing or blank installationId means the item applies to every installation.
            var itemInstallationId = GetString(item, "installationId");
            if (!string.IsNullOrWhiteSpace(itemInstallationId)
                && !string.Equals(itemInstallationId, installationId, StringComparison.Ordinal))
            {
                continue;
            }

            // The first non-blank value among the alias fields wins, so "title" beats "subject"
            // and "heading".
            var title = FirstNonEmpty(
                GetString(item, "title"),
                GetString(item, "subject"),
                GetString(item, "heading"));
            var body = FirstNonEmpty(
                GetString(item, "body"),
                GetString(item, "message"),
                GetString(item, "content"),
                GetString(item, "text"));

            // An item needs at least a title or a body, otherwise it is skipped.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
            {
                continue;
            }

            var messageId = FirstNonEmpty(
                GetString(item, "messageId"),
                GetString(item, "id"),
                GetString(item, "clientMessageId"));
            var severity = FirstNonEmpty(
                GetString(item, "severity"),
                GetString(item, "level"),
                GetString(item, "kind"));
            var suppressionKey = BuildSuppressionKey(messageId, title, body, severity);

            messages.Add(new ClientLicenseMessage(
                suppressionKey,
                messageId,
                title,
                body ?? string.Empty,
                severity,
                itemInstallationId));
        }

        return messages;
    }

    private static string BuildSuppressionKey(string? messageId, string? title, string? body, string? severity)
    {
        // For example, messageId "42" gives "id:42", which stays the same even if the text is
        // edited.
        if (!string.IsNullOrWhiteSpace(messageId))
        {
            return $"id:{messageId}";
        }

        // Without an id, the key hashes the trimmed title, body and severity, with nulls written
        // as empty text. Changing only the surrounding whitespace keeps the same key, while any
        // wording change produces a new key, so the message is shown again.
        var payload = FormattableString.Invariant(
            $"{title?.Trim()}\n{body?.Trim()}\n{severity?.Trim()}");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return "sha256:" + Convert.ToHexString(hash);
    }

    private static string BuildMessagesRequestUri(string licenseKey, string installationId)
    {
        // The path is relative, so it resolves against the client's BaseAddress; each value is
        // URI-escaped and the product code is fixed.
        return "v1/licenses/messages?" + FormattableString.Invariant(
            $"licenseKey={Uri.EscapeDataString(licenseKey)}&productCode={Uri.EscapeDataString("LanneVio")}&installationId={Uri.EscapeDataString(installationId)}");
    }

    private HttpClient CreateHttpClient()
    {
        // An injected factory bypasses BaseUrl and the timeout, so it must supply its own base
        // address for the relative URI.
        if (_httpClientFactory is not null)
        {
            return _httpClientFactory();
        }

        if (!Uri.TryCreate(_settings.BaseUrl, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("LicenseCallHome.BaseUrl er ugyldig.");
        }

        return new HttpClient
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(Math.Max(1, _settings.VerifyTimeoutSeconds))
        };
    }

    private static bool TryGetArrayProperty(JsonElement element, out JsonElement arrayElement)
    {
        // "messages" is tried first; if it exists but is not an array, "items" is still checked.
        foreach (var propertyName in new[] { "messages", "items" })
        {
            if (element.TryGetProperty(propertyName, out arrayElement)
                && arrayElement.ValueKind == JsonValueKind.Array)
            {
                return true;
            }
        }

        arrayElement = default;
        return false;
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // Non-string values such as numbers give null, so a numeric id is ignored.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            // Whitespace-only values count as empty, but the chosen value is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
