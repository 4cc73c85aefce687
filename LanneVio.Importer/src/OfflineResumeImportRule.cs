using System.Text.Json;

namespace LanneVio.Importer;

internal enum OfflineResumeImportRuleType
{
    SectionHeading,
    PresentTerm,
    OrganizationTerm,
    EducationInstitutionTerm,
    MonthAlias,
    ListSeparator
}

internal enum OfflineResumeImportRuleSource
{
    Embedded,
    Installation,
    User
}

internal enum OfflineResumeImportRuleOperation
{
    /// <summary>
    /// Add, as the first member, is the default value, so reordering changes it.
    /// </summary>
    Add,
    Extend,
    Replace,
    Disable,
    RemoveValues,
    SetPriority
}

/// <summary>
/// One rule from the offline import rules files; the loader sets Source from the file it came from.
/// </summary>
internal sealed record OfflineResumeImportRule(
    string Id,
    OfflineResumeImportRuleType RuleType,
    string? Target,
    IReadOnlyList<string> Values,
    int Priority,
    OfflineResumeImportRuleSource Source,
    OfflineResumeImportRuleOperation Operation = OfflineResumeImportRuleOperation.Add,
    bool Enabled = true);

/// <summary>
/// A rule or rules file that was not applied, and why.
/// </summary>
internal sealed record OfflineResumeImportRuleIssue(
    OfflineResumeImportRuleSource Source,
    string? RuleId,
    string Message);

/// <summary>
/// The rules after every file's operations are applied, with the issues met on the way.
/// </summary>
internal sealed record OfflineResumeImportRuleSet(
    IReadOnlyList<OfflineResumeImportRule> Rules,
    IReadOnlyList<OfflineResumeImportRuleIssue> Issues)
{
    public IEnumerable<OfflineResumeImportRule> EnabledRules => Rules.Where(static rule => rule.Enabled);
}
