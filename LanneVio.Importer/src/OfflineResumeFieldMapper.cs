/*
 * Turns classified resume lines and pre-segmented work and education entries into a JSON resume
 * object, and can also record where each emitted value came from. Map builds the object section by
 * section. MapWithDiagnostics calls Map first, then re-runs the same selection rules over the same
 * input to pair each emitted string with its source block ids, a rule id and a fixed confidence.
 * The pairing is positional, so the trace methods must filter, split and deduplicate exactly as
 * the builder methods do. Configured terms, month aliases and list separators are loaded once in
 * the constructor and read by the date, header and skill logic.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanneVio.Importer;

internal sealed partial class OfflineResumeFieldMapper
{
    /// <summary>
    /// Normalized terms that mark a header as an educational institution; both entry headers are
    /// checked against them to decide their order.
    /// </summary>
    private readonly HashSet<string> _educationInstitutionTerms;
    /// <summary>
    /// Stored as given by the configuration rather than copied, so the mapper and the configuration
    /// share the same array.
    /// </summary>
    private readonly string[] _listSeparators;
    /// <summary>
    /// Maps a normalized month alias to its month number, for dates written as a word followed by a
    /// year.
    /// </summary>
    private readonly Dictionary<string, int> _monthNumbers;
    private readonly HashSet<string> _organizationTerms;
    /// <summary>
    /// Normalized words that mark a date as still ongoing; such a value maps to no date at all.
    /// </summary>
    private readonly HashSet<string> _presentTerms;

    /// <summary>
    /// Every term set and the month map are normalized once here, so each later lookup compares
    /// normalized keys only.
    /// </summary>
    public OfflineResumeFieldMapper(OfflineResumeImportConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _presentTerms = OfflineResumeText.NormalizeTerms(configuration.PresentTerms);
        _organizationTerms = OfflineResumeText.NormalizeTerms(configuration.OrganizationTerms);
        _educationInstitutionTerms = OfflineResumeText.NormalizeTerms(
            configuration.EducationInstitutionTerms);
        // Aliases are grouped by their normalized key so that two aliases normalizing to the same
        // key do not make ToDictionary throw; the last one in configuration order wins.
        _monthNumbers = configuration.MonthAliases
            .GroupBy(pair => OfflineResumeText.NormalizeKey(pair.Key), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);
        _listSeparators = configuration.ListSeparators;
    }

    /// <summary>
    /// Each section is added only when it has content, so a section with nothing in it is absent
    /// from the result rather than empty.
    /// </summary>
    public JsonObject Map(
        IReadOnlyList<ClassifiedResumeLine> lines,
        OfflineResumeEntrySegmentation segmentation,
        OfflineResumeStructureProfile? structureProfile = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(segmentation);
        JsonObject resume = new();
        // AddSummary must run after AddBasics because it merges into the basics object that
        // AddBasics may already have created.
        AddBasics(resume, lines);
        AddSummary(resume, lines);
        // The factory closes over structureProfile so that header ordering can fall back on the
        // profile when the configured terms cannot decide.
        AddTimedEntries(resume, "work", segmentation.WorkEntries, segment => CreateWorkEntry(
            segment,
            structureProfile));
        AddTimedEntries(resume, "education", segmentation.EducationEntries, segment => CreateEducationEntry(
            segment,
            structureProfile));
        AddSimpleList(resume, "certificates", lines, ResumeSection.Certificates, "name");
        AddSimpleList(resume, "projects", lines, ResumeSection.Projects, "name");
        AddSkills(resume, lines);
        AddLanguages(resume, lines);
        return resume;
    }

    public OfflineResumeMappingResult MapWithDiagnostics(
        IReadOnlyList<ClassifiedResumeLine> lines,
        OfflineResumeEntrySegmentation segmentation,
        OfflineResumeStructureProfile? structureProfile = null)
    {
        // The mapped object is built first, and each Trace method reads its values back out of it,
        // so a trace exists only for a field that really appears in the result.
        JsonObject resume = Map(lines, segmentation, structureProfile);
        List<OfflineResumeFieldTrace> traces = [];
        TraceBasics(resume, lines, traces);
        TraceSummary(resume, lines, traces);
        // Each work entry is built a second time here only to test whether it is empty, which is
        // the same filter AddTimedEntries applies.
        TraceTimedEntries(
            resume,
            "work",
            segmentation.WorkEntries.Where(segment => CreateWorkEntry(segment, structureProfile).Count > 0).ToArray(),
            segment => ResolveWorkHeaders(segment, structureProfile),
            traces,
            structureProfile);
        TraceTimedEntries(
            resume,
            "education",
            segmentation.EducationEntries.Where(segment => CreateEducationEntry(segment, structureProfile).Count > 0).ToArray(),
            segment => ResolveEducationHeaders(segment, structureProfile),
            traces,
            structureProfile);
        TraceSimpleList(resume, "certificates", ResumeSection.Certificates, "name", lines, traces);
        TraceSimpleList(resume, "projects", ResumeSection.Projects, "name", lines, traces);
        TraceSkills(resume, lines, traces);
        TraceLanguages(resume, lines, traces);
        return new OfflineResumeMappingResult(resume, traces);
    }

    private static void AddBasics(JsonObject root, IReadOnlyList<ClassifiedResumeLine> lines)
    {
        // Only the first 20 basics lines are searched; TraceBasics uses the same limit so that
        // both pick the same lines.
        string[] source = lines
            .Where(line => line.Section == ResumeSection.Basics)
            .Select(line => line.Text)
            .Take(20)
            .ToArray();
        if (source.Length == 0)
        {
            return;
        }

        // Each contact field takes the first match in line order, so a second email or phone
        // number further down is ignored.
        string? email = source.Select(line => EmailRegex().Match(line))
            .FirstOrDefault(match => match.Success)?.Value;
        // The URL pattern can swallow trailing sentence punctuation, so trailing periods and
        // commas are trimmed from the value.
        string? url = source.Select(line => UrlRegex().Match(line))
            .FirstOrDefault(match => match.Success)?.Value
            .TrimEnd('.', ',');
        string? phone = source
            .Select(ExtractPhone)
            .FirstOrDefault(value => value is not null);
        string? name = source.FirstOrDefault(IsProbableName);
        // The label is the first remaining line that is not the chosen name, holds no contact data
        // or date range, and is 3 to 100 characters long.
        string? label = source
            .Where(line => !string.Equals(line, name, StringComparison.Ordinal))
            .Where(line => !ContainsContactData(line))
            .FirstOrDefault(line => line.Length is >= 3 and <= 100 &&
                                    !OfflineResumeEntrySegmenter.ContainsDateRange(line));

        JsonObject basics = new();
        AddString(basics, "name", name);
        AddString(basics, "label", label);
        AddString(basics, "email", email);
        AddString(basics, "phone", phone);
        AddString(basics, "url", url);
        // basics is attached only when at least one field got past AddString's blank check.
        if (basics.Count > 0)
        {
            root["basics"] = basics;
        }
    }

    private static void AddSummary(JsonObject root, IReadOnlyList<ClassifiedResumeLine> lines)
    {
        // All summary lines are joined with single spaces into one paragraph, in line order.
        string summary = string.Join(" ", lines
            .Where(line => line.Section == ResumeSection.Summary)
            .Select(line => line.Text));
        if (string.IsNullOrWhiteSpace(summary))
        {
            return;
        }

        // Reuses the basics object from AddBasics when it exists; otherwise it creates one that
        // holds only the summary.
        JsonObject basics = root["basics"] as JsonObject ?? new JsonObject();
        basics["summary"] = summary;
        root["basics"] = basics;
    }

    private static void AddTimedEntries(
        JsonObject root,
        string propertyName,
        IReadOnlyList<ResumeEntrySegment> segments,
        Func<ResumeEntrySegment, JsonObject> factory)
    {
        JsonArray array = new();
        foreach (ResumeEntrySegment segment in segments)
        {
            JsonObject entry = factory(segment);
            // Entries whose fields were all blank are dropped, and the array itself is left out
            // when none remain.
            if (entry.Count > 0)
            {
                array.Add(entry);
            }
        }

        if (array.Count > 0)
        {
            root[propertyName] = array;
        }
    }

    /// <summary>
    /// Builds one work entry, returning an empty object when every field is blank; callers use that
    /// to skip the segment.
    /// </summary>
    private JsonObject CreateWorkEntry(ResumeEntrySegment segment, OfflineResumeStructureProfile? structureProfile)
    {
        JsonObject entry = new();
        (ResumeEntryValue? organization, ResumeEntryValue? position) = ResolveWorkHeaders(
            segment, structureProfile);
        // Headers are reordered first, so the organization lands in name even when the segment
        // lists the position first.
        AddString(entry, "name", organization?.Text);
        AddString(entry, "position", position?.Text);
        // Dates go through NormalizeDate; an ongoing or unparsable value gives null, and AddString
        // then leaves the property out.
        AddString(entry, "startDate", NormalizeDate(segment.Range.Start));
        AddString(entry, "endDate", NormalizeDate(segment.Range.End));
        if (segment.Details.Count > 0)
        {
            // Each detail becomes one highlight, in order; TraceTimedEntries relies on this when
            // it pairs highlights with segment details by index.
            entry["highlights"] = new JsonArray(segment.Details
                .Select(value => JsonValue.Create(value.Text))
                .ToArray());
        }
        return entry;
    }

    private JsonObject CreateEducationEntry(
        ResumeEntrySegment segment,
        OfflineResumeStructureProfile? structureProfile)
    {
        JsonObject entry = new();
        (ResumeEntryValue? institution, ResumeEntryValue? area) = ResolveEducationHeaders(
            segment, structureProfile);
        AddString(entry, "institution", institution?.Text);
        AddString(entry, "area", area?.Text);
        AddString(entry, "startDate", NormalizeDate(segment.Range.Start));
        AddString(entry, "endDate", NormalizeDate(segment.Range.End));
        if (segment.Details.Count > 0)
        {
            // Each detail becomes one course, in order, matching the index pairing used by
            // TraceTimedEntries.
            entry["courses"] = new JsonArray(segment.Details
                .Select(value => JsonValue.Create(value.Text))
                .ToArray());
        }
        return entry;
    }

    private void AddSkills(JsonObject root, IReadOnlyList<ClassifiedResumeLine> lines)
    {
        // Each skills line is split on the configured separators, then a case-insensitive dedupe
        // keeps the first spelling seen, so "C#, c#" yields only "C#".
        string[] keywords = lines
            .Where(line => line.Section == ResumeSection.Skills)
            .SelectMany(line => SplitList(line.Text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (keywords.Length == 0)
        {
            return;
        }

        // All keywords go into a single skill group with a fixed name; TraceSkills reads only this
        // first group.
        root["skills"] = new JsonArray(new JsonObject
        {
            ["name"] = "Kompetanse",
            ["keywords"] = new JsonArray(keywords.Select(value => JsonValue.Create(value)).ToArray())
        });
    }

    private static void AddLanguages(JsonObject root, IReadOnlyList<ClassifiedResumeLine> lines)
    {
        JsonArray array = new();
        foreach (ClassifiedResumeLine line in lines.Where(line => line.Section == ResumeSection.Languages))
        {
            // Splits at the first ':' or '|' only, so "English: fluent | written" gives language
            // "English" and fluency "fluent | written"; empty parts are dropped before the count
            // is checked.
            string[] parts = line.Text.Split([':', '|'], 2).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
            if (parts.Length == 0)
            {
                continue;
            }

            JsonObject entry = new()
            {
                ["language"] = parts[0].TrimStart('•', '-', '–', '*', ' ')
            };
            if (parts.Length == 2)
            {
                entry["fluency"] = parts[1];
            }
            array.Add(entry);
        }

        if (array.Count > 0)
        {
            root["languages"] = array;
        }
    }

    private static void AddSimpleList(
        JsonObject root,
        string propertyName,
        IReadOnlyList<ClassifiedResumeLine> lines,
        ResumeSection section,
        string itemProperty)
    {
        // Each non-blank line becomes one item after leading bullet marks and spaces are trimmed;
        // the rest of the text is kept as is.
        JsonArray array = new(lines
            .Where(line => line.Section == section)
            .Select(line => line.Text.TrimStart('•', '-', '–', '*', ' '))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => (JsonNode)new JsonObject { [itemProperty] = text })
            .ToArray());
        if (array.Count > 0)
        {
            root[propertyName] = array;
        }
    }

    private string? NormalizeDate(string? value)
    {
        string normalized = OfflineResumeText.NormalizeKey(value);
        // A present term means the range is still open, so no date is returned and the entry gets
        // no date property for that end.
        if (_presentTerms.Contains(normalized))
        {
            return null;
        }

        // Accepts a bare year, or a month and a year separated by '.', '/' or '-': "3/2019" gives
        // "2019-03" and "2019" gives "2019", while "13/2019" fails here and falls through to the
        // named form.
        Match numeric = NumericDateRegex().Match(normalized);
        if (numeric.Success)
        {
            string year = numeric.Groups["year"].Value;
            string month = numeric.Groups["month"].Value;
            return string.IsNullOrWhiteSpace(month)
                ? year
                : $"{year}-{int.Parse(month, CultureInfo.InvariantCulture):00}";
        }

        Match named = NamedMonthRegex().Match(normalized);
        // The named form needs one lowercase ASCII word, whitespace and a four-digit year; null is
        // returned when the word is not a configured alias.
        return named.Success &&
               _monthNumbers.TryGetValue(named.Groups["month"].Value, out int monthNumber)
            ? $"{named.Groups["year"].Value}-{monthNumber:00}"
            : null;
    }

    private static string? ExtractPhone(string line)
    {
        Match match = PhoneRegex().Match(line);
        if (!match.Success)
        {
            return null;
        }

        string value = match.Value.Trim();
        // Only digits count toward the 8 to 15 range, so "+47 12 34 56 78" with 10 digits is kept,
        // while "12 34 56" matches the pattern but has only 6 and is rejected.
        int digits = value.Count(char.IsDigit);
        return digits is >= 8 and <= 15 ? value : null;
    }

    private static bool IsProbableName(string line)
    {
        // Digits, contact data, or a length outside 3 to 80 characters rule a line out before its
        // words are examined.
        if (ContainsContactData(line) || line.Any(char.IsDigit) ||
            line.Length is < 3 or > 80)
        {
            return false;
        }

        string normalized = OfflineResumeText.NormalizeKey(line);
        // Common resume title lines are compared in normalized form so that such a heading is not
        // taken as the person's name.
        if (normalized is "cv" or "curriculum vitae" or "resume")
        {
            return false;
        }

        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A name is 2 to 5 space-separated words, each holding at least one letter.
        return words.Length is >= 2 and <= 5 && words.All(word => word.Any(char.IsLetter));
    }

    /// <summary>
    /// Shared by name and label detection so that neither picks a contact line.
    /// </summary>
    private static bool ContainsContactData(string line) =>
        EmailRegex().IsMatch(line) || UrlRegex().IsMatch(line) || ExtractPhone(line) is not null;

    private bool LooksLikeOrganization(string? value) =>
        OfflineResumeText.ContainsConfiguredTerm(
            OfflineResumeText.NormalizeKey(value ?? string.Empty),
            _organizationTerms);

    private bool LooksLikeEducationalInstitution(string? value) =>
        OfflineResumeText.ContainsConfiguredTerm(
            OfflineResumeText.NormalizeKey(value ?? string.Empty),
            _educationInstitutionTerms);

    /// <summary>
    /// Each piece is trimmed, stripped of leading list marks and dropped if blank; TraceSkills
    /// calls this same method, so its keyword order matches AddSkills.
    /// </summary>
    private IEnumerable<string> SplitList(string value) =>
        value.Split(_listSeparators, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim())
            .Select(item => item.TrimStart('-', '–', '*', ' '))
            .Where(item => !string.IsNullOrWhiteSpace(item));

    /// <summary>
    /// Blank values are never written, and non-blank values are stored trimmed.
    /// </summary>
    private static void AddString(JsonObject target, string propertyName, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[propertyName] = value.Trim();
        }
    }

    private (ResumeEntryValue? Organization, ResumeEntryValue? Position) ResolveWorkHeaders(
        ResumeEntrySegment segment,
        OfflineResumeStructureProfile? structureProfile = null)
    {
        // A missing header becomes null through ElementAtOrDefault, so a segment with one header
        // or none still resolves.
        ResumeEntryValue? organization = segment.Headers.ElementAtOrDefault(0);
        ResumeEntryValue? position = segment.Headers.ElementAtOrDefault(1);
        bool firstLooksLikeOrganization = LooksLikeOrganization(organization?.Text);
        bool secondLooksLikeOrganization = LooksLikeOrganization(position?.Text);
        // Swaps when only the second header contains an organization term, or when the terms
        // cannot tell the headers apart and the profile says the organization comes second; with
        // no profile the "is false" test fails on null, so ties keep the given order.
        if (secondLooksLikeOrganization && !firstLooksLikeOrganization ||
            firstLooksLikeOrganization == secondLooksLikeOrganization &&
            structureProfile?.Signature.WorkOrganizationFirst is false)
        {
            (organization, position) = (position, organization);
        }

        return (organization, position);
    }

    private (ResumeEntryValue? Institution, ResumeEntryValue? Area) ResolveEducationHeaders(
        ResumeEntrySegment segment,
        OfflineResumeStructureProfile? structureProfile = null)
    {
        ResumeEntryValue? institution = segment.Headers.ElementAtOrDefault(0);
        ResumeEntryValue? area = segment.Headers.ElementAtOrDefault(1);
        bool firstLooksLikeInstitution = LooksLikeEducationalInstitution(institution?.Text);
        bool secondLooksLikeInstitution = LooksLikeEducationalInstitution(area?.Text);
        // Same rule as ResolveWorkHeaders, driven by institution terms and the profile's
        // EducationInstitutionFirst flag.
        if (secondLooksLikeInstitution && !firstLooksLikeInstitution ||
            firstLooksLikeInstitution == secondLooksLikeInstitution &&
            structureProfile?.Signature.EducationInstitutionFirst is false)
        {
            (institution, area) = (area, institution);
        }

        return (institution, area);
    }

    private static void TraceBasics(
        JsonObject root,
        IReadOnlyList<ClassifiedResumeLine> lines,
        List<OfflineResumeFieldTrace> traces)
    {
        // Mirrors the 20-line window in AddBasics but keeps the line objects so their block ids
        // can be reported.
        ClassifiedResumeLine[] source = lines
            .Where(line => line.Section == ResumeSection.Basics)
            .Take(20)
            .ToArray();
        // If Map wrote no basics there is nothing to trace.
        if (root["basics"] is not JsonObject basics)
        {
            return;
        }

        ClassifiedResumeLine? email = source.FirstOrDefault(line => EmailRegex().IsMatch(line.Text));
        ClassifiedResumeLine? url = source.FirstOrDefault(line => UrlRegex().IsMatch(line.Text));
        ClassifiedResumeLine? phone = source.FirstOrDefault(line => ExtractPhone(line.Text) is not null);
        ClassifiedResumeLine? name = source.FirstOrDefault(line => IsProbableName(line.Text));
        ClassifiedResumeLine? label = source
            .Where(line => !ReferenceEquals(line, name))
            .Where(line => !ContainsContactData(line.Text))
            .FirstOrDefault(line => line.Text.Length is >= 3 and <= 100 &&
                                    !OfflineResumeEntrySegmenter.ContainsDateRange(line.Text));

        // Each trace reads its value from the mapped object, so a selected line whose field was
        // never written produces no trace; confidences are fixed per field.
        AddTrace(traces, "basics.name", basics["name"], name, "field.basics.name", 0.85);
        AddTrace(traces, "basics.label", basics["label"], label, "field.basics.label", 0.70);
        AddTrace(traces, "basics.email", basics["email"], email, "field.basics.email", 0.98);
        AddTrace(traces, "basics.phone", basics["phone"], phone, "field.basics.phone", 0.95);
        AddTrace(traces, "basics.url", basics["url"], url, "field.basics.url", 0.95);
    }

    private static void TraceSummary(
        JsonObject root,
        IReadOnlyList<ClassifiedResumeLine> lines,
        List<OfflineResumeFieldTrace> traces)
    {
        // Only a non-blank string summary is traced.
        if (root["basics"]?["summary"] is not JsonValue value ||
            !value.TryGetValue<string>(out string? summary) || string.IsNullOrWhiteSpace(summary))
        {
            return;
        }

        // Every summary line's block id is listed because the summary joins all of them.
        string[] sourceIds = lines
            .Where(line => line.Section == ResumeSection.Summary)
            .Select(line => line.SourceBlockId)
            .ToArray();
        traces.Add(new OfflineResumeFieldTrace(
            "basics.summary", summary, sourceIds, "field.basics.summary", "code", 0.90, null));
    }

    private static void TraceTimedEntries(
        JsonObject root,
        string propertyName,
        IReadOnlyList<ResumeEntrySegment> segments,
        Func<ResumeEntrySegment, (ResumeEntryValue? First, ResumeEntryValue? Second)> resolveHeaders,
        List<OfflineResumeFieldTrace> traces,
        OfflineResumeStructureProfile? structureProfile)
    {
        if (root[propertyName] is not JsonArray array)
        {
            return;
        }

        // Any propertyName other than "work" is treated as education when the property names are
        // chosen.
        string firstProperty = propertyName == "work" ? "name" : "institution";
        string secondProperty = propertyName == "work" ? "position" : "area";
        string detailsProperty = propertyName == "work" ? "highlights" : "courses";
        // Traces are matched to entries by position in both lists, and the loop stops at the
        // shorter one. This relies on the JSON array and the segment list being in the same order,
        // so the caller passes only the segments that gave an entry.
        for (int index = 0; index < segments.Count && index < array.Count; index++)
        {
            if (array[index] is not JsonObject entry)
            {
                continue;
            }

            ResumeEntrySegment segment = segments[index];
            (ResumeEntryValue? first, ResumeEntryValue? second) = resolveHeaders(segment);
            string target = $"{propertyName}[{index}]";
            // A structure profile raises header confidence by 0.10, so a work name goes from 0.80
            // to 0.90 and is tagged with the profile id; dates and details are not boosted.
            double structureBoost = structureProfile is null ? 0.0 : 0.10;
            AddTrace(traces, $"{target}.{firstProperty}", entry[firstProperty], first,
                $"field.{propertyName}.{firstProperty}", 0.80 + structureBoost,
                structureProfile?.ProfileId);
            AddTrace(traces, $"{target}.{secondProperty}", entry[secondProperty], second,
                $"field.{propertyName}.{secondProperty}", 0.75 + structureBoost,
                structureProfile?.ProfileId);
            // Both dates take the range's single source block.
            AddTrace(traces, $"{target}.startDate", entry["startDate"], segment.Range.SourceBlockId,
                $"field.{propertyName}.startDate", 0.95);
            AddTrace(traces, $"{target}.endDate", entry["endDate"], segment.Range.SourceBlockId,
                $"field.{propertyName}.endDate", 0.95);
            // A segment without details has no highlights or courses array, so detail tracing is
            // skipped for it.
            if (entry[detailsProperty] is not JsonArray details)
            {
                continue;
            }

            // Details pair one to one with segment details because the entry builders keep every
            // detail in order.
            for (int detailIndex = 0;
                 detailIndex < details.Count && detailIndex < segment.Details.Count;
                 detailIndex++)
            {
                AddTrace(traces, $"{target}.{detailsProperty}[{detailIndex}]", details[detailIndex],
                    segment.Details[detailIndex], $"field.{propertyName}.{detailsProperty}", 0.90);
            }
        }
    }

    private void TraceSkills(
        JsonObject root,
        IReadOnlyList<ClassifiedResumeLine> lines,
        List<OfflineResumeFieldTrace> traces)
    {
        if (root["skills"] is not JsonArray skills ||
            skills.FirstOrDefault() is not JsonObject skill ||
            skill["keywords"] is not JsonArray keywords)
        {
            return;
        }

        // The group name is a constant, so its trace has no source block.
        AddTrace(traces, "skills[0].name", skill["name"], (string?)null, "field.skills.name", 1.0);
        // Replays the split and the case-insensitive dedupe from AddSkills so that index matches
        // each keyword's position in the JSON array.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        int index = 0;
        foreach (ClassifiedResumeLine line in lines.Where(line => line.Section == ResumeSection.Skills))
        {
            foreach (string keyword in SplitList(line.Text))
            {
                if (!seen.Add(keyword))
                {
                    continue;
                }
                // Keeps the trace path within the keywords that were actually written.
                if (index < keywords.Count)
                {
                    AddTrace(traces, $"skills[0].keywords[{index}]", keywords[index],
                        line.SourceBlockId, "field.skills.keywords", 0.90);
                }
                index++;
            }
        }
    }

    private static void TraceLanguages(
        JsonObject root,
        IReadOnlyList<ClassifiedResumeLine> lines,
        List<OfflineResumeFieldTrace> traces)
    {
        if (root["languages"] is not JsonArray array)
        {
            return;
        }

        ClassifiedResumeLine[] sources = lines
            .Where(line => line.Section == ResumeSection.Languages)
            .ToArray();
        // Languages are paired with section lines by index.
        for (int index = 0; index < array.Count && index < sources.Length; index++)
        {
            if (array[index] is not JsonObject entry)
            {
                continue;
            }
            AddTrace(traces, $"languages[{index}].language", entry["language"],
                sources[index], "field.languages.language", 0.90);
            // When the entry has no fluency, the core AddTrace receives a null node and adds
            // nothing.
            AddTrace(traces, $"languages[{index}].fluency", entry["fluency"],
                sources[index], "field.languages.fluency", 0.85);
        }
    }

    private static void TraceSimpleList(
        JsonObject root,
        string propertyName,
        ResumeSection section,
        string itemProperty,
        IReadOnlyList<ClassifiedResumeLine> lines,
        List<OfflineResumeFieldTrace> traces)
    {
        if (root[propertyName] is not JsonArray array)
        {
            return;
        }

        ClassifiedResumeLine[] sources = lines
            .Where(line => line.Section == section)
            .Where(line => !string.IsNullOrWhiteSpace(line.Text.TrimStart('•', '-', '–', '*', ' ')))
            .ToArray();
        // Items are paired with section lines by index, so lines that are blank after trimming
        // bullets are skipped here as AddSimpleList skips them.
        for (int index = 0; index < array.Count && index < sources.Length; index++)
        {
            if (array[index] is not JsonObject entry)
            {
                continue;
            }
            AddTrace(traces, $"{propertyName}[{index}].{itemProperty}", entry[itemProperty],
                sources[index], $"field.{propertyName}.{itemProperty}", 0.90);
        }
    }

    private static void AddTrace(
        List<OfflineResumeFieldTrace> traces,
        string target,
        JsonNode? node,
        ClassifiedResumeLine? source,
        string ruleId,
        double confidence)
    {
        // A null line gives a null block id, which becomes an empty source list.
        AddTrace(traces, target, node, source?.SourceBlockId, ruleId, confidence);
    }

    private static void AddTrace(
        List<OfflineResumeFieldTrace> traces,
        string target,
        JsonNode? node,
        ResumeEntryValue? source,
        string ruleId,
        double confidence,
        string? structureProfileId = null)
    {
        AddTrace(
            traces,
            target,
            node,
            source?.SourceBlockId,
            ruleId,
            confidence,
            structureProfileId);
    }

    private static void AddTrace(
        List<OfflineResumeFieldTrace> traces,
        string target,
        JsonNode? node,
        string? sourceBlockId,
        string ruleId,
        double confidence,
        string? structureProfileId = null)
    {
        // Only non-blank string values are traced; anything else, including a missing property,
        // adds nothing.
        if (node is not JsonValue value || !value.TryGetValue<string>(out string? text) ||
            string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        traces.Add(new OfflineResumeFieldTrace(
            target,
            text,
            string.IsNullOrWhiteSpace(sourceBlockId) ? [] : [sourceBlockId],
            ruleId,
            "code",
            confidence,
            structureProfileId));
    }

    /// <summary>
    /// Optional month 1 to 12 with an optional leading zero, then a separator, then a four-digit
    /// year starting with 1 or 2; the pattern is anchored, so the whole normalized value must
    /// match.
    /// </summary>
    [GeneratedRegex("^(?:(?<month>0?[1-9]|1[0-2])[./-])?(?<year>[12]\\d{3})$", RegexOptions.CultureInvariant)]
    private static partial Regex NumericDateRegex();

    [GeneratedRegex("^(?<month>[a-z]+)\\s+(?<year>[12]\\d{3})$", RegexOptions.CultureInvariant)]
    private static partial Regex NamedMonthRegex();

    /// <summary>
    /// Case-insensitive and unanchored, so an address is found anywhere in a line.
    /// </summary>
    [GeneratedRegex("[A-Z0-9._%+\\-]+@[A-Z0-9.\\-]+\\.[A-Z]{2,}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    [GeneratedRegex("https?://[^\\s|]+|(?:www\\.)[^\\s|]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// The digit lookarounds keep a match from starting or ending inside a longer digit run;
    /// ExtractPhone then checks the digit count.
    /// </summary>
    [GeneratedRegex("(?<!\\d)(?:\\+\\d{1,3}[\\s.-]?)?(?:\\(?\\d{2,3}\\)?[\\s.-]?){2,5}\\d{2,4}(?!\\d)", RegexOptions.CultureInvariant)]
    private static partial Regex PhoneRegex();
}
