using System.Text.RegularExpressions;

namespace LanneVio.Modules.JsonResumeConverter;

public sealed class ParserRules
{
    public string DateSpanRegex { get; init; } = "";
    public string[] Headings { get; init; } = [];
    public Dictionary<string, string[]> SectionHeadings { get; init; } = new();
    public string[] ContactPrefixes { get; init; } = [];
    public string[] TitlePatterns { get; init; } = [];
    public string[] OrgHints { get; init; } = [];
    public LanguageRule[] LanguageMap { get; init; } = [];
    public DateNormalizeRule DateNormalize { get; init; } = new(AllowDay: false, AllowMonth: true);

    public LanguageRuleCompiled[] LanguageRx { get; private set; } = [];

    /// <summary>
    /// Null until Compile runs, so rules must be compiled before use.
    /// </summary>
    public Regex DateSpanRx { get; private set; } = null!;
    public Regex HeadingRx { get; private set; } = null!;
    public Regex ContactLineRx { get; private set; } = null!;
    public Regex KnownTitleRx { get; private set; } = null!;
    public Regex OrgHintRx { get; private set; } = null!;

    public Dictionary<string, Regex> SectionHeadingMap { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public void Compile()
    {
        DateSpanRx = new Regex(DateSpanRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // When SectionHeadings has entries, the flat Headings list is ignored entirely and
        // headings repeated across sections appear once. A null phrase list adds nothing.
        var all = (SectionHeadings.Count > 0)
            ? SectionHeadings.Values.SelectMany(v => v ?? []).Distinct(StringComparer.OrdinalIgnoreCase)
            : Headings;

        // Heading phrases are escaped, so they match literally and must fill the whole trimmed
        // line.
        HeadingRx = new Regex(@"^\s*(" + string.Join("|", all.Select(Regex.Escape)) + @")\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Matches at line start only: a listed prefix followed by a colon or dash, a URL, a run of
        // at least seven digit-like characters, or an email address. Here and in the two patterns
        // below an empty list joins as (?!), which never matches, not as an empty group.
        ContactLineRx = new Regex(@"^(?:\s*(?:" + string.Join("|", ContactPrefixes.Select(Regex.Escape).DefaultIfEmpty("(?!)")) + @")\s*[:\-]|https?://|\+?\d[\d\-\s()]{6,}|[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        KnownTitleRx = new Regex(@"\b(" + string.Join("|", TitlePatterns.Select(Regex.Escape).DefaultIfEmpty("(?!)")) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // OrgHints are joined without escaping, so each entry is treated as regex syntax and a
        // malformed one makes Compile throw.
        OrgHintRx = new Regex(@"\b(" + string.Join("|", OrgHints.DefaultIfEmpty("(?!)")) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        LanguageRx = LanguageMap
            .Select(l => new LanguageRuleCompiled(l, new Regex(l.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled)))
            .ToArray();

        SectionHeadingMap = new(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in SectionHeadings)
        {
            // Sections with null or empty phrase lists get no entry, so GetSectionRegex returns
            // null for them.
            if (kv.Value == null || kv.Value.Length == 0) continue;
            // Unlike HeadingRx, this also accepts a trailing colon, so "Experience:" matches.
            var pattern = @"^\s*(?:" + string.Join("|", kv.Value.Select(Regex.Escape)) + @")\s*:?\s*$";
            var rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            SectionHeadingMap[kv.Key] = rx;
        }
    }

    public Regex? GetSectionRegex(string sectionName)
    {
        SectionHeadingMap.TryGetValue(sectionName, out var rx);
        return rx;
    }
}
