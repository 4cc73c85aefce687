using System.Globalization;
using System.Text.Json;

namespace LanneVio.Importer;

/// <summary>
/// Reads offline-resume-import.json and its override file into an import configuration. Each rule
/// is checked against the rule schema; a bad rule or file is recorded as an issue and skipped, and
/// the other rules still apply.
/// </summary>
internal static class OfflineResumeImportRuleLoader
{
    public static OfflineResumeImportConfiguration Load(string rulesPath, string? overridePath)
    {
        List<OfflineResumeImportRule> rules = [];
        List<OfflineResumeImportRuleIssue> issues = [];
        ApplyFile(rulesPath, OfflineResumeImportRuleSource.Installation, rules, issues, required: true);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            ApplyFile(overridePath!, OfflineResumeImportRuleSource.User, rules, issues, required: false);
        }

        OfflineResumeImportConfiguration configuration = new()
        {
            EffectiveRuleSet = new OfflineResumeImportRuleSet(rules, issues)
        };
        // Section headings are read by the classifier straight from the rule set.
        foreach (OfflineResumeImportRule rule in configuration.EffectiveRuleSet.EnabledRules)
        {
            switch (rule.RuleType)
            {
                case OfflineResumeImportRuleType.PresentTerm:
                    configuration.PresentTerms.UnionWith(rule.Values.Select(OfflineResumeText.NormalizeKey));
                    break;
                case OfflineResumeImportRuleType.OrganizationTerm:
                    configuration.OrganizationTerms.UnionWith(rule.Values.Select(OfflineResumeText.NormalizeKey));
                    break;
                case OfflineResumeImportRuleType.EducationInstitutionTerm:
                    configuration.EducationInstitutionTerms.UnionWith(rule.Values.Select(OfflineResumeText.NormalizeKey));
                    break;
                case OfflineResumeImportRuleType.MonthAlias:
                    int month = int.Parse(rule.Target!, CultureInfo.InvariantCulture);
                    foreach (string alias in rule.Values)
                    {
                        configuration.MonthAliases[OfflineResumeText.NormalizeKey(alias)] = month;
                    }
                    break;
                case OfflineResumeImportRuleType.ListSeparator:
                    configuration.ListSeparators = [.. configuration.ListSeparators, .. rule.Values];
                    break;
            }
        }

        return configuration;
    }

    private static void ApplyFile(
        string path,
        OfflineResumeImportRuleSource source,
        List<OfflineResumeImportRule> rules,
        List<OfflineResumeImportRuleIssue> issues,
        bool required)
    {
        if (!File.Exists(path))
        {
            if (required)
            {
                issues.Add(new OfflineResumeImportRuleIssue(source, null, $"Rules file not found: {path}"));
            }
            return;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(File.ReadAllText(path));
        }
        catch (JsonException ex)
        {
            issues.Add(new OfflineResumeImportRuleIssue(source, null, $"{path}: {ex.Message}"));
            return;
        }

        using (document)
        {
            if (!OfflineResumeImportRuleSchemaValidator.IsFileHeaderValid(document.RootElement) ||
                !document.RootElement.TryGetProperty("rules", out JsonElement list) ||
                list.ValueKind != JsonValueKind.Array)
            {
                issues.Add(new OfflineResumeImportRuleIssue(source, null, $"{path}: the file does not match the rules file schema."));
                return;
            }

            foreach (JsonElement element in list.EnumerateArray())
            {
                string? id = element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty("id", out JsonElement idElement) &&
                    idElement.ValueKind == JsonValueKind.String ? idElement.GetString() : null;
                if (!OfflineResumeImportRuleSchemaValidator.IsValid(element))
                {
                    issues.Add(new OfflineResumeImportRuleIssue(source, id, $"{path}: rule '{id}' does not match the rule schema."));
                    continue;
                }

                string? problem = Apply(rules, Read(element, source));
                if (problem is not null)
                {
                    issues.Add(new OfflineResumeImportRuleIssue(source, id, $"{path}: {problem}"));
                }
            }
        }
    }

    private static OfflineResumeImportRule Read(JsonElement element, OfflineResumeImportRuleSource source)
    {
        return new OfflineResumeImportRule(
            element.GetProperty("id").GetString()!,
            element.TryGetProperty("type", out JsonElement type)
                ? (OfflineResumeImportRuleType)Enum.Parse(typeof(OfflineResumeImportRuleType), type.GetString()!)
                : default,
            element.TryGetProperty("target", out JsonElement target) ? target.GetString() : null,
            element.TryGetProperty("values", out JsonElement values)
                ? values.EnumerateArray().Select(static value => value.GetString()!).ToArray()
                : [],
            element.TryGetProperty("priority", out JsonElement priority) ? priority.GetInt32() : 0,
            source,
            element.TryGetProperty("operation", out JsonElement operation)
                ? (OfflineResumeImportRuleOperation)Enum.Parse(typeof(OfflineResumeImportRuleOperation), operation.GetString()!)
                : OfflineResumeImportRuleOperation.Add);
    }

    /// <summary>
    /// Applies one rule to the list; Add makes a new rule, the other operations change the rule
    /// with the same id. Returns the problem, or null when applied.
    /// </summary>
    private static string? Apply(List<OfflineResumeImportRule> rules, OfflineResumeImportRule rule)
    {
        int index = rules.FindIndex(existing => string.Equals(existing.Id, rule.Id, StringComparison.Ordinal));
        if (rule.Operation == OfflineResumeImportRuleOperation.Add)
        {
            if (index >= 0)
            {
                return $"rule '{rule.Id}' is already defined; use Extend or Replace.";
            }
            rules.Add(rule);
            return null;
        }

        if (index < 0)
        {
            return $"rule '{rule.Id}' to {rule.Operation} is not defined.";
        }

        OfflineResumeImportRule existing = rules[index];
        rules[index] = rule.Operation switch
        {
            OfflineResumeImportRuleOperation.Extend => existing with
            {
                Values = existing.Values.Concat(rule.Values).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                Source = rule.Source
            },
            OfflineResumeImportRuleOperation.Replace => rule,
            OfflineResumeImportRuleOperation.Disable => existing with { Enabled = false, Source = rule.Source },
            OfflineResumeImportRuleOperation.RemoveValues => existing with
            {
                Values = existing.Values.Except(rule.Values, StringComparer.OrdinalIgnoreCase).ToArray(),
                Source = rule.Source
            },
            _ => existing with { Priority = rule.Priority, Source = rule.Source },
        };
        return null;
    }
}
