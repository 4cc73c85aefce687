/*
 * Writes a JSON node to disk as indented JSON and reports the outcome as an ExportResult instead
 * of throwing. ExportAsync resolves a target path from the options, creates the directory, picks a
 * file name not already taken, then serializes asynchronously. Cancellation and any other
 * exception both become a failed result with a localized message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Shared;

namespace LanneVio.Exporter;

public sealed class JsonFileAdapter : IAdapter
{
    /// <summary>
    /// One options instance is shared across calls, so System.Text.Json can reuse its cached
    /// serialization metadata instead of rebuilding it each export.
    /// </summary>
    private static readonly JsonSerializerOptions _cachedJsonSerializerOptions = new() { WriteIndented = true };

    public string TargetId => "file:json";

    public async Task<ExportResult> ExportAsync(JsonNode payload, ExportOptions options, CancellationToken ct = default)
    {
        try
        {
            // Checked before any file system work, so a cancelled call creates no directory and no
            // file.
            ct.ThrowIfCancellationRequested();
            if (payload is null)
                return new ExportResult(false, string.Empty, Localizer.Get("Exporter_PayloadNull"));

            var path = ResolveTargetPath(options);
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // This runs after the directory exists. If another writer claims the name between this
            // check and the open, CreateNew throws, and the general catch turns that into a failed
            // result.
            path = EnsureUniquePath(path);

            await using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                65536,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            await JsonSerializer.SerializeAsync(stream, payload, _cachedJsonSerializerOptions, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);

            // The full path is returned because the resolved path may be relative to the current
            // working directory.
            return new ExportResult(true, Path.GetFullPath(path), Localizer.Get("Exporter_SavedJsonFile"));
        }
        catch (OperationCanceledException)
        {
            return new ExportResult(false, string.Empty, Localizer.Get("Exporter_Canceled"));
        }
        catch (Exception ex)
        {
            return new ExportResult(
                false,
                string.Empty,
                string.Format(CultureInfo.CurrentCulture, Localizer.Get("Exporter_WriteFailedFormat"), ex.Message));
        }
    }

    private static string ResolveTargetPath(ExportOptions options)
    {
        // A null FileName falls back to a UTC timestamp name. A FileName naming an existing
        // directory gets that same kind of name placed inside it.
        var target = options.FileName ?? $"export-{DateTime.UtcNow:yyyyMMddHHmmss}.json";
        if (Directory.Exists(target))
            target = Path.Combine(target, $"export-{DateTime.UtcNow:yyyyMMddHHmmss}.json");

        var directory = Path.GetDirectoryName(target);
        var fileName = Path.GetFileName(target);

        // Only the file-name part is filtered; the directory part is left as given. For example,
        // "out/re:port" becomes "out/report.json" where ':' is invalid.
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            fileName = string.Concat(fileName.Where(ch => Array.IndexOf(Path.GetInvalidFileNameChars(), ch) < 0));

        // The case-insensitive check keeps "Data.JSON" as it is, while "report" becomes
        // "report.json".
        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            fileName += ".json";

        return string.IsNullOrEmpty(directory) ? fileName : Path.Combine(directory, fileName);
    }

    private static string EnsureUniquePath(string path)
    {
        if (!File.Exists(path))
            return path;

        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);

        // This probes numbered names until one is free: if "report.json" and "report (1).json"
        // exist, it returns "report (2).json".
        for (var counter = 1; ; counter++)
        {
            var candidate = Path.Combine(directory, $"{name} ({counter}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}
