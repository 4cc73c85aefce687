/*
 * Assigns resume lines to sections by matching headings, or short lines, against normalized
 * section aliases. The constructor builds one alias lookup, either from enabled section-heading
 * rules or, when those yield no aliases, from the configuration's alias lists, and keeps one
 * winning rule per alias. Classify walks the lines in order and carries the current section
 * forward, so each body line takes the section of the last recognized heading.
 */
using System.Linq;
using LanneVio.Abstractions;
using LanneVio.Models;

namespace LanneVio.Importer;

/// <summary>
/// Internal resume classifier for multilingual section-aware offline imports.
/// </summary>
internal sealed class OfflineResumeSectionClassifier
{
    /// <summary>
    /// Keys are normalized aliases compared ordinally, so lookups must pass text through the same
    /// NormalizeKey first.
    /// </summary>
    private readonly Dictionary<string, SectionRuleChoice> _sectionNames;

    /// <summary>
    /// Initializes a new instance of <see cref="OfflineResumeSectionClassifier"/>.
    /// </summary>
    /// <param name="configuration">Offline import configuration.</param>
    public OfflineResumeSectionClassifier(OfflineResumeImportConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Rules without a target are dropped, and an unknown target makes ParseSection throw
        // during construction rather than during classification.
        SectionRuleChoice[] sectionRuleChoices = [
            .. configuration.EffectiveRuleSet.EnabledRules
                .Where(static rule => rule.RuleType == OfflineResumeImportRuleType.SectionHeading &&
                    !string.IsNullOrWhiteSpace(rule.Target))
                .SelectMany(static rule => rule.Values.Select(alias => new SectionRuleChoice(
                    OfflineResumeText.NormalizeKey(alias),
                    ParseSection(rule.Target!),
                    rule.Id,
                    rule.Priority,
                    rule.Source)))
        ];
        // The fallback also applies when enabled rules exist but all have empty value lists;
        // fallback choices get priority 0 and the Embedded source.
        if (sectionRuleChoices.Length == 0)
        {
            sectionRuleChoices = [.. configuration.SectionAliases
                .SelectMany(static pair => pair.Value.Select(alias => new SectionRuleChoice(
                    OfflineResumeText.NormalizeKey(alias),
                    ParseSection(pair.Key),
                    $"section.{pair.Key}",
                    0,
                    OfflineResumeImportRuleSource.Embedded)))];
        }

        // When several choices share an alias, the highest priority wins, then the greater source
        // enum value, then the ordinally smallest rule id, so the winner does not depend on rule
        // order.
        _sectionNames = sectionRuleChoices
            .GroupBy(static choice => choice.NormalizedAlias, StringComparer.Ordinal)
            .ToDictionary(
                static group => group.Key,
                static group => group
                    .OrderByDescending(static choice => choice.Priority)
                    .ThenByDescending(static choice => choice.Source)
                    .ThenBy(static choice => choice.RuleId, StringComparer.Ordinal)
                    .First(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Classifies a source document.
    /// </summary>
    /// <param name="document">Document to classify.</param>
    /// <returns>Classification result.</returns>
    public OfflineResumeSectionClassification Classify(ExtractedResumeDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        List<ClassifiedResumeLine> lines = new(document.Lines.Count);
        HashSet<string> headingSourceIds = new(StringComparer.Ordinal);
        List<ClassifiedResumeHeading> headings = [];
        // Lines that come before any recognized heading are assigned to Basics.
        ResumeSection currentSection = ResumeSection.Basics;

        for (int index = 0; index < document.Lines.Count; index++)
        {
            ExtractedResumeLine rawLine = document.Lines[index];
            string text = OfflineResumeText.NormalizeWhitespace(rawLine.Text);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Fallback ids are one-based on the raw index and count skipped blank lines, so the
            // third raw line becomes block-3.
            string sourceId = string.IsNullOrWhiteSpace(rawLine.Id)
                ? $"document:block-{index + 1}"
                : rawLine.Id!;

            // The trailing colon is stripped so that "Skills:" matches the same alias as "Skills".
            string normalized = OfflineResumeText.NormalizeKey(text.TrimEnd(':'));
            // A line not flagged as a heading only counts as one if its whitespace-normalized text
            // is at most 40 characters; a flagged heading matches at any length.
            if (_sectionNames.TryGetValue(normalized, out SectionRuleChoice? sectionRule) &&
                (rawLine.IsHeading || text.Length <= 40))
            {
                currentSection = sectionRule.Section;
                headingSourceIds.Add(sourceId);
                // A negative Order falls back to the raw line index.
                headings.Add(new ClassifiedResumeHeading(currentSection, normalized, sourceId, rawLine.Order >= 0 ? rawLine.Order : index));
                // Heading lines are recorded only as headings and are left out of the returned
                // body lines.
                continue;
            }

            lines.Add(new ClassifiedResumeLine(text, currentSection, rawLine.IsBullet, sourceId));
        }

        return new OfflineResumeSectionClassification(lines, headingSourceIds, headings);
    }

    /// <summary>
    /// Matching ignores case through invariant lowering, and any name outside these seven, Basics
    /// included, throws.
    /// </summary>
    private static ResumeSection ParseSection(string section) =>
        section.ToLowerInvariant() switch
        {
            "summary" => ResumeSection.Summary,
            "work" => ResumeSection.Work,
            "education" => ResumeSection.Education,
            "skills" => ResumeSection.Skills,
            "languages" => ResumeSection.Languages,
            "certificates" => ResumeSection.Certificates,
            "projects" => ResumeSection.Projects,
            _ => throw new InvalidOperationException($"Unsupported resume section: {section}"),
        };

    private sealed record SectionRuleChoice(
        string NormalizedAlias,
        ResumeSection Section,
        string RuleId,
        int Priority,
        OfflineResumeImportRuleSource Source);
}
