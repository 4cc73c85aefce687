/*
 * Holds a fixed list of catalog items with two case-insensitive lookups: one by id, and one from
 * each item's own JSON path or any descendant path back to that item. Lookups return null for
 * unknown keys, and the list is serialized as id, path, section and text.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using LanneVio.Abstractions;

namespace LanneVio.Modules.AiCustomizer;

public sealed class AICustomizerSelectionCatalog
{
    private readonly FrozenDictionary<string, AICustomizerCatalogItem> _byId;
    private readonly FrozenDictionary<string, AICustomizerCatalogItem> _byPath;

    public AICustomizerSelectionCatalog(IEnumerable<AICustomizerCatalogItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // ToArray takes a private snapshot, so wrapping it without a copy keeps Items unchangeable
        // by the caller.
        Items = ImmutableCollectionsMarshal.AsImmutableArray(items.ToArray());
        // Ids that differ only in case collide, and a duplicate key makes construction throw.
        _byId = Items.ToFrozenDictionary(static item => item.Id, StringComparer.OrdinalIgnoreCase);
        // Distinct removes repeated paths within one item, but a path shared by two items still
        // makes construction throw.
        _byPath = Items
            .SelectMany(static item => item.DescendantPaths
                .Prepend(item.JsonPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => new KeyValuePair<string, AICustomizerCatalogItem>(path, item)))
            .ToFrozenDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    public ImmutableArray<AICustomizerCatalogItem> Items { get; }

    internal AICustomizerCatalogItem? FindById(string? id) =>
        _byId.GetValueOrDefault(id!);

    internal AICustomizerCatalogItem? FindByPath(string path) =>
        _byPath.GetValueOrDefault(path);

    // Converts the catalog into JSON because that is what we send to AI.
    internal string ToJson() => JsonSerializer.Serialize(Items.Select(item => new
    {
        id = item.Id,
        jsonPath = item.JsonPath,
        section = item.Section,
        text = item.Text
    }));
}
