/*
 * Checks single import rules, and the header of a rules file, against two JSON schemas embedded in
 * the assembly. Each schema is read and parsed once, on first use, and reused after that. Only a
 * pass or fail result is produced.
 */
using Json.Schema;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanneVio.Importer;

internal static class OfflineResumeImportRuleSchemaValidator
{
    private const String _ruleResourceName = "LanneVio.Importer.offline-resume-import-rule.schema.json";

    private const String _fileResourceName = "LanneVio.Importer.offline-resume-import-rules.schema.json";

    private static readonly Lazy<JsonSchema> _ruleSchema = new Lazy<JsonSchema>(() => LoadSchema(_ruleResourceName));

    private static readonly Lazy<JsonSchema> _fileSchema = new Lazy<JsonSchema>(() => LoadSchema(_fileResourceName));

    /// <summary>
    /// Flag output gives just the overall result, with no per-keyword errors.
    /// </summary>
    private static readonly EvaluationOptions _options = new EvaluationOptions
    {
        OutputFormat = OutputFormat.Flag
    };

    public static Boolean IsValid(JsonElement rule)
    {
        return _ruleSchema.Value.Evaluate(rule, _options).IsValid;
    }

    public static Boolean IsFileHeaderValid(JsonElement root)
    {
        // Any root that is not a JSON object, such as an array, fails at once.
        if ((JsonNode.Parse(root.GetRawText()) is not JsonObject header))
        {
            return false;
        }

        // Swapping rules for an empty array on a parsed copy keeps rule content out of the result
        // and leaves the caller's element unchanged.
        header["rules"] = new JsonArray();

        using JsonDocument headerDocument = JsonDocument.Parse(header.ToJsonString());
        return _fileSchema.Value.Evaluate(headerDocument.RootElement, _options).IsValid;
    }

    /// <summary>
    /// A missing resource throws, and Lazy caches that exception for later calls.
    /// </summary>
    private static JsonSchema LoadSchema(String resourceName)
    {
        using Stream stream = typeof(OfflineResumeImportRuleSchemaValidator).Assembly.GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Embedded offline resume import rule schema is missing.");
        using StreamReader reader = new StreamReader(stream);

        return JsonSchema.FromText(reader.ReadToEnd());
    }
}
