/*
 * Turns a JSON resume into a flat list of text units that can be searched, one for each non-blank
 * summary or description and one for each highlight, taken first from the "work" entries and then
 * from the "projects" entries. Each unit carries the entry's name and its parsed dates. It also
 * carries skills, which are the entry's own tags joined with lexicon terms found in the unit's
 * text. When a SynonymService is given, it normalizes the text, the tags and the skill matching.
 * Without one, the raw values and plain substring matching are used.
 */
using System.Text.Json.Nodes;

namespace LanneVio.Modules.Cognitive
{
    public sealed class ResumeIndexer
    {
        /// <summary>
        /// Each element of "work" and "projects" must be a JSON object, because AsObject throws
        /// otherwise. A missing or non-array section just yields no units.
        /// </summary>
        public static IReadOnlyList<ResumeUnit> Index(JsonNode resume, IReadOnlyCollection<string> skillLexicon, SynonymService? synonyms = null)
        {
            var units = new List<ResumeUnit>();

            // Index work experience; an entry without a name falls back to its position.
            var work = resume?["work"] as JsonArray ?? new JsonArray();
            for (int i = 0; i < work.Count; i++)
            {
                var job = work[i]!.AsObject();
                // The label uses "name", then "position", then the literal "Experience" when
                // neither is present.
                var companyName = (string?)job["name"] ?? (string?)job["position"] ?? "Experience";

                // Dates are optional: a missing or unparseable value becomes null rather than
                // failing the entry.
                DateTime? startDate = TryDate((string?)job["startDate"]);
                DateTime? endDate = TryDate((string?)job["endDate"]);

                // Summary / description
                foreach (var field in new[] { "summary", "description" })
                {
                    // Only string values that are not blank produce a unit, so a numeric or empty
                    // summary is skipped silently.
                    if (job[field] is JsonValue val && val.TryGetValue<string>(out var txt) &&
                        !string.IsNullOrWhiteSpace(txt))
                    {
                        var normText = synonyms?.NormalizeText(txt) ?? txt;
                        
                        // Tags come from the whole job, so every unit of the same entry shares
                        // them, while text skills differ per unit.
                        var rawTags = CollectTags(job, synonyms);
                        var textSkills = ExtractSkillsFromText(normText, skillLexicon, synonyms);
                        // Union keeps the first-seen spelling and drops case-only duplicates; tags
                        // ["C#"] plus text skills ["c#","SQL"] give ["C#","SQL"].
                        var hydratedSkills = rawTags.Union(textSkills, StringComparer.OrdinalIgnoreCase).ToList();

                        // The id and path are built from the indexes, e.g. "work-0-summary" with
                        // path "$.work[0].summary", which points back to the source node.
                        units.Add(new ResumeUnit(
                            $"work-{i}-{field}",
                            "work",
                            companyName,
                            normText.Trim(),
                            startDate,
                            endDate,
                            hydratedSkills,
                            $"$.work[{i}].{field}"));
                    }
                }
                // Highlights
                var highlights = job["highlights"] as JsonArray ?? new JsonArray();
                for (int h = 0; h < highlights.Count; h++)
                {
                    // A null highlight becomes an empty string and still produces a unit, unlike
                    // blank summaries, which are skipped above.
                    var hText = (string?)highlights[h] ?? string.Empty;
                    var normHText = synonyms?.NormalizeText(hText) ?? hText;
                    
                    var rawTags = CollectTags(job, synonyms);
                    var textSkills = ExtractSkillsFromText(normHText, skillLexicon, synonyms);
                    var hydratedSkills = rawTags.Union(textSkills, StringComparer.OrdinalIgnoreCase).ToList();

                    units.Add(new ResumeUnit(
                        $"work-{i}-h{h}",
                        "work",
                        companyName,
                        normHText,
                        startDate,
                        endDate,
                        hydratedSkills,
                        $"$.work[{i}].highlights[{h}]"));
                }
            }

            // Index projects
            var projects = resume?["projects"] as JsonArray ?? new JsonArray();
            for (int p = 0; p < projects.Count; p++)
            {
                var proj = projects[p]!.AsObject();
                // Projects fall back only to "Project"; there is no second field to try.
                var projName = (string?)proj["name"] ?? "Project";

                var projStart = TryDate((string?)proj["startDate"]);
                var projEnd = TryDate((string?)proj["endDate"]);

                foreach (var field in new[] { "summary", "description" })
                {
                    if (proj[field] is JsonValue val && val.TryGetValue<string>(out var txt) &&
                        !string.IsNullOrWhiteSpace(txt))
                    {
                        var normText = synonyms?.NormalizeText(txt) ?? txt;
                        
                        var rawTags = CollectTags(proj, synonyms);
                        var textSkills = ExtractSkillsFromText(normText, skillLexicon, synonyms);
                        var hydratedSkills = rawTags.Union(textSkills, StringComparer.OrdinalIgnoreCase).ToList();

                        units.Add(new ResumeUnit(
                            $"proj-{p}-{field}",
                            "projects",
                            projName,
                            normText.Trim(),
                            projStart,
                            projEnd,
                            hydratedSkills,
                            $"$.projects[{p}].{field}"));
                    }
                }

                // Project highlights follow the same steps as work highlights, with ids such as
                // "proj-1-h0".
                var projHighlights = proj["highlights"] as JsonArray ?? new JsonArray();
                for (int h = 0; h < projHighlights.Count; h++)
                {
                    var hText = (string?)projHighlights[h] ?? string.Empty;
                    var normHText = synonyms?.NormalizeText(hText) ?? hText;
                    
                    var rawTags = CollectTags(proj, synonyms);
                    var textSkills = ExtractSkillsFromText(normHText, skillLexicon, synonyms);
                    var hydratedSkills = rawTags.Union(textSkills, StringComparer.OrdinalIgnoreCase).ToList();

                    units.Add(new ResumeUnit(
                        $"proj-{p}-h{h}",
                        "projects",
                        projName,
                        normHText,
                        projStart,
                        projEnd,
                        hydratedSkills,
                        $"$.projects[{p}].highlights[{h}]"));
                }
            }

            // Units are ordered as work before projects, and within each entry the summary and
            // description come before the highlights.
            return units;
        }

        private static DateTime? TryDate(string? text)
        {
            // Parsing uses DateTime.TryParse with the current culture; "2021-06-01" yields June 1
            // 2021, and null or empty text yields null.
            if (DateTime.TryParse(text, out var date)) return date;
            return null;
        }

        private static IReadOnlyList<string> CollectTags(JsonObject o, SynonymService? synonyms)
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only string items are taken from the "technologies", "keywords" and "skills" arrays,
            // and the set merges case variants, so "Docker" and "docker" count once.
            if (o["technologies"] is JsonArray techArr) foreach (var n in techArr) if (n is JsonValue v && v.TryGetValue<string>(out var s)) tags.Add(s);
            if (o["keywords"] is JsonArray keyArr) foreach (var n in keyArr) if (n is JsonValue v && v.TryGetValue<string>(out var s)) tags.Add(s);
            if (o["skills"] is JsonArray skillArr) foreach (var n in skillArr) if (n is JsonValue v && v.TryGetValue<string>(out var s)) tags.Add(s);

            // The synonym service's normalized tags replace the raw set when present; otherwise
            // the raw set is returned as an array.
            return synonyms?.NormalizeTags(tags) ?? tags.ToArray();
        }

        private static IReadOnlyList<string> ExtractSkillsFromText(string text, IReadOnlyCollection<string> lex, SynonymService? synonyms)
        {
            IReadOnlyList<string> RawExtract(string t, IReadOnlyCollection<string> l)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in l)
                {
                    // Matching is by case-insensitive substring, so a lexicon term is also found
                    // inside longer words, such as "Java" within "JavaScript".
                    if (t.Contains(k, StringComparison.OrdinalIgnoreCase))
                    {
                        set.Add(k);
                    }
                }
                return set.ToArray();
            }

            // The raw extractor runs when no service is given or when the service returns null.
            return synonyms?.ExtractNormalizedSkills(text, lex) ?? RawExtract(text, lex);
        }
    }
}
