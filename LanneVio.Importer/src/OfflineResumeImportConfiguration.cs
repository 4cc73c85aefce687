/*
 * Holds the section aliases, term sets, month aliases, list separators and active rule set used
 * for offline resume import.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using LanneVio.Models;

namespace LanneVio.Importer;

internal sealed class OfflineResumeImportConfiguration
{
    /// <summary>
    /// Keys match regardless of case, and callers fill this dictionary because it cannot be
    /// replaced.
    /// </summary>
    public Dictionary<string, string[]> SectionAliases { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lookups are case-sensitive; a replacement set keeps its own comparer.
    /// </summary>
    public HashSet<string> PresentTerms { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> OrganizationTerms { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> EducationInstitutionTerms { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> MonthAliases { get; } = new(StringComparer.Ordinal);
    public string[] ListSeparators { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Starts empty, with no rules or issues, and only this assembly can replace it.
    /// </summary>
    public OfflineResumeImportRuleSet EffectiveRuleSet { get; internal set; } = new(Array.Empty<OfflineResumeImportRule>(), Array.Empty<OfflineResumeImportRuleIssue>());
}
