using System.Text.Json.Nodes;
using LanneVio.Abstractions;

namespace LanneVio.Shared;

/// <summary>
/// Applies a MappingSpec: for each field the value from Path or Expr, optionally mapped item by
/// item through Map, set at the dotted Target path. Missing values are left out.
/// </summary>
public sealed class MappingTransformer : ITransformer
{
    private readonly IExprEngine _engine;

    public MappingTransformer(IExprEngine engine) => _engine = engine;

    public Task<JsonNode> TransformAsync(JsonNode input, MappingSpec mapping, CancellationToken ct = default)
    {
        var output = new JsonObject();
        foreach (var rule in mapping.Fields)
        {
            ct.ThrowIfCancellationRequested();
            JsonNode? value;
            try
            {
                value = Evaluate(rule.Path ?? rule.Expr, input, null);
                if (rule.Map is not null)
                    value = MapItems(rule.Map, string.IsNullOrWhiteSpace(rule.Map.Source) ? value : Evaluate(rule.Map.Source, input, null), input);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Mapping '{mapping.MappingId}': field '{rule.Target}' ({rule.Path ?? rule.Expr ?? rule.Map?.Source}) failed: {ex.Message}", ex);
            }

            if (value is not null)
                SetAt(output, rule.Target, value);
        }

        return Task.FromResult<JsonNode>(output);
    }

    private JsonNode? Evaluate(string? expr, JsonNode root, JsonNode? ctx) =>
        string.IsNullOrWhiteSpace(expr) ? null : _engine.Eval(expr!, root, ctx)?.DeepClone();

    /// <summary>Builds one object per element of the source array, each key from its Item expression.</summary>
    private JsonArray? MapItems(MapRule map, JsonNode? source, JsonNode root)
    {
        if (source is not JsonArray items)
            return null;

        var result = new JsonArray();
        foreach (var item in items)
        {
            var mapped = new JsonObject();
            foreach (var pair in map.Item)
            {
                var value = pair.Value is JsonValue v && v.TryGetValue<string>(out var expr)
                    ? Evaluate(expr, root, item)
                    : pair.Value?.DeepClone();
                if (value is not null)
                    mapped[pair.Key] = value;
            }
            result.Add(mapped);
        }
        return result;
    }

    private static void SetAt(JsonObject output, string target, JsonNode value)
    {
        var parts = target.Trim().TrimStart('$').Split('.').Where(p => p.Length > 0).ToArray();
        var cur = output;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (cur[parts[i]] is not JsonObject next)
                cur[parts[i]] = next = new JsonObject();
            cur = next;
        }
        cur[parts[^1]] = value;
    }
}
