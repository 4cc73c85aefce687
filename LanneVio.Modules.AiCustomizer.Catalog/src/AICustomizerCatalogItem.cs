/*
 * Immutable catalog entry whose constructor validates its two keys and fills defaults for the
 * label and descendant paths.
 */
using System.Collections.Immutable;

namespace LanneVio.Modules.AiCustomizer;

public sealed record AICustomizerCatalogItem
{
    public AICustomizerCatalogItem(
        string id,
        string jsonPath,
        string section,
        string text,
        int order,
        string? label = null,
        IEnumerable<string>? descendantPaths = null)
    {
        // Only id and jsonPath are checked; section and text may be null or blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonPath);

        Id = id;
        JsonPath = jsonPath;
        Section = section;
        Text = text;
        Order = order;
        // A missing label falls back to the text.
        Label = label ?? text;
        // Null descendants become an empty array, never a default one.
        DescendantPaths = (descendantPaths ?? Array.Empty<string>()).ToImmutableArray();
    }

    public string Id { get; }
    public string JsonPath { get; }
    public string Section { get; }
    public string Text { get; }
    public int Order { get; }
    public string Label { get; }
    public ImmutableArray<string> DescendantPaths { get; }
}
