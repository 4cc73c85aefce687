/*
 * Converts a JSON Resume node to the TeamTailor format through an intermediate CAP document,
 * writing trace output along the way. Export loads the first mapping and logs each field rule,
 * then logs whether key source paths resolve. It then transforms to CAP, optionally dumps CAP to a
 * temp file, and applies the second mapping with the same transformer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LanneVio.Abstractions;
using LanneVio.Shared;

namespace LanneVio.Exporter;

public class TeamTailor
{
    /// <summary>
    /// Maps JSON Resume to the intermediate CAP schema, then CAP to the TeamTailor format; both
    /// mapping files are read from the mappings folder beside the application.
    /// </summary>
    public static async Task<JsonNode?> Export(JsonNode? json, CancellationToken ct = default)
    {
        // The mapping is loaded and logged before the null check, so a missing mapping file still
        // fails even when the input is null.
        var spec = MappingLoader.LoadMapping(Path.Combine(AppContext.BaseDirectory, "mappings", "jsonresume-to-cap.yml"));
        Trace.TraceInformation($"[MAP] Loaded: {spec.MappingId} v{spec.MappingVersion} from={spec.Source} to={spec.Target}");

        foreach (FieldRule rule in spec.Fields)
        {
            Trace.TraceInformation($"[MAP] target={rule.Target} path={rule.Path ?? "-"} expr={rule.Expr ?? "-"} map?={rule.Map is not null}");
            if (rule.Map is not null)
            {
                Trace.TraceInformation("[MAP]   source=" + rule.Map.Source);
                foreach (var pair in rule.Map.Item)
                    Trace.TraceInformation($"[MAP]     {pair.Key} <- {pair.Value}");
            }
        }

        if (json is null)
            return null;

        // These checks only write trace lines; a missing path does not stop the transform.
        AssertPath("Name", json, "$.basics.name");
        AssertPath("Email", json, "$.basics.email");
        AssertPath("City", json, "$.basics.location.city");
        AssertPath("CountryCode", json, "$.basics.location.countryCode");
        AssertPath("First employer", json, "$.work.0.name");
        AssertPath("First title", json, "$.work.0.position");

        var transformer = new MappingTransformer(new SimpleExprEngine());
        var cap = await transformer.TransformAsync(json, spec, ct);
        TryWriteDebugCap(cap);

        var outSpec = MappingLoader.LoadMapping(Path.Combine(AppContext.BaseDirectory, "mappings", "cap-to-teamtailor-json.yml"));
        return await transformer.TransformAsync(cap, outSpec, ct);
    }

    private static void AssertPath(string label, JsonNode root, string path)
    {
        // A null result from the evaluator is what the trace reports as "missing".
        var node = new SimpleExprEngine().Eval(path, root, null);
        Trace.TraceInformation($"[ASSERT] {label}: {path} => {(node is null ? "missing" : "ok")}");
    }

    private static void TryWriteDebugCap(JsonNode? cap)
    {
        // Only the exact value "1" enables the dump; any other value, or no variable at all, skips
        // it.
        if (!string.Equals(Environment.GetEnvironmentVariable("LANNEVIO_DEBUG_EXPORT"), "1", StringComparison.Ordinal))
            return;

        // Write failures are ignored so that the debug dump never changes the export result.
        try
        {
            // Millisecond precision keeps consecutive dumps in the temp folder from sharing a
            // name.
            var fileName = $"lannevio_debug_cap_{DateTime.UtcNow:yyyyMMdd_HHmmssfff}.json";
            var filePath = Path.Combine(Path.GetTempPath(), fileName);
            File.WriteAllText(filePath, cap!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Trace.TraceInformation("[DEBUG] Wrote CAP debug output to " + filePath);
        }
        catch
        {
        }
    }
}
