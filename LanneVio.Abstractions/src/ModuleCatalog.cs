/*
 * Loads a catalog of module descriptors from JSON and turns the formats of modules with a given
 * capability into a sorted list and filter strings. LoadFromFile and LoadFromAppBase fall back to
 * an empty catalog when no file is found. GetFormats collects and orders the formats, and
 * FindFormatByFilterIndex maps a 1-based index back into that same order. BuildFilter renders one
 * format as "Label (patterns)|patterns".
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace LanneVio.Abstractions;

public sealed class ModuleCatalog
{
    /// <summary>
    /// Case-insensitive property names let a JSON key such as "modules" bind to Modules.
    /// </summary>
    static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public int SchemaVersion { get; init; } = 1;

    public IReadOnlyList<ModuleDescriptor> Modules { get; init; } = Array.Empty<ModuleDescriptor>();

    public static ModuleCatalog LoadFromFile(string path)
    {
        // A blank path or a missing file gives an empty catalog, but an existing file with invalid
        // JSON still throws from the deserializer.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new ModuleCatalog();
        }

        string json = File.ReadAllText(path);
        // A JSON literal null deserializes to null, which also falls back to an empty catalog.
        return JsonSerializer.Deserialize<ModuleCatalog>(json, _jsonOptions) ?? new ModuleCatalog();
    }

    public static ModuleCatalog LoadFromAppBase(string fileName = null)
    {
        // A blank name falls back to the default manifest name, which is resolved against the
        // application base directory.
        string targetFile = string.IsNullOrWhiteSpace(fileName) ? Filenames.ModulesManifestFileName : fileName;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, targetFile);
        return LoadFromFile(path);
    }

    public IReadOnlyList<ModuleFormatInfo> GetFormats(string capability)
    {
        if (string.IsNullOrWhiteSpace(capability) || Modules.Count == 0)
        {
            return Array.Empty<ModuleFormatInfo>();
        }

        List<ModuleFormatInfo> items = new();

        foreach (ModuleDescriptor module in Modules)
        {
            // Modules without the capability, or with a null Formats list, add nothing.
            if (!HasCapability(module, capability) || module.Formats == null)
            {
                continue;
            }

            foreach (ModuleFormatDescriptor format in module.Formats)
            {
                items.Add(new ModuleFormatInfo(module, format));
            }
        }

        List<ModuleFormatInfo> sorted = new();
        // Formats without a SortOrder go last because they sort as int.MaxValue, and ties are
        // ordered by DisplayName ignoring case. For example, orders 2, null and 1 give 1, 2, then
        // the unordered one.
        sorted.AddRange(items.OrderBy(item => item.Format.SortOrder ?? int.MaxValue)
            .ThenBy(item => item.Format.DisplayName, StringComparer.OrdinalIgnoreCase));

        return new ReadOnlyCollection<ModuleFormatInfo>(sorted);
    }

    public ModuleFormatInfo FindFormatByFilterIndex(string capability, int filterIndex)
    {
        // The index is 1-based: index 1 returns formats[0], and zero or a negative index returns
        // null.
        if (filterIndex <= 0)
        {
            return null;
        }

        // The list is rebuilt on each call, so the index only matches if the catalog has not
        // changed since the filters were built.
        IReadOnlyList<ModuleFormatInfo> formats = GetFormats(capability);

        if (filterIndex > formats.Count)
        {
            return null;
        }

        return formats[filterIndex - 1];
    }

    public static string BuildFilter(ModuleFormatDescriptor format)
    {
        if (format == null)
        {
            return string.Empty;
        }

        // When DisplayName is blank, the label falls back to Id.
        string baseLabel = string.IsNullOrWhiteSpace(format.DisplayName)
            ? format.Id
            : format.DisplayName;

        string[] patterns = BuildPatterns(format.Extensions);

        // A format with no usable extensions produces no filter entry at all.
        if (patterns.Length == 0)
        {
            return string.Empty;
        }

        string labelPart = $"{baseLabel} ({string.Join(";", patterns)})";
        string patternPart = string.Join(";", patterns);

        // For example, DisplayName "CSV" with extensions "csv" and ".txt" gives "CSV
        // (*.csv;*.txt)|*.csv;*.txt".
        return $"{labelPart}|{patternPart}";
    }

    static string[] BuildPatterns(string[] extensions)
    {
        if (extensions == null || extensions.Length == 0)
        {
            return Array.Empty<string>();
        }

        var patterns = new List<string>(extensions.Length);

        foreach (string ext in extensions)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                continue;
            }

            // Only extensions without a leading dot are trimmed, so " csv" becomes "*.csv", while
            // ".csv " keeps its trailing space.
            string normalized = ext.StartsWith('.') ? ext : "." + ext.Trim();
            patterns.Add($"*{normalized}");
        }

        // Duplicates are dropped ignoring case and the first one is kept, so "csv" and ".CSV"
        // yield a single "*.csv".
        return patterns.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    static bool HasCapability(ModuleDescriptor module, string capability)
    {
        // A module with null Capabilities matches no capability, and names are compared ignoring
        // case.
        if (module.Capabilities == null)
        {
            return false;
        }

        return module.Capabilities.Any(c => string.Equals(c, capability, StringComparison.OrdinalIgnoreCase));
    }
}
