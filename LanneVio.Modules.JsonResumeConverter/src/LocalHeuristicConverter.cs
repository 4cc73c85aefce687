using System.Collections;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LanneVio.Modules.JsonResumeConverter;

internal static partial class LocalHeuristicConverter
{
    /// <summary>
    /// dynamic header generator (NOR/EN) + unlabeled avoidance
    /// </summary>
    private static string DynamicHeaderPattern(Sec sec)
    {
        // Start med dine egne overskrifter
        var custom = RulesProvider.Current.Headings ?? Array.Empty<string>();

        // Filtrer egne overskrifter på nøkkelord for seksjonen
        string[] defaults = sec switch
        {
            Sec.Summary => custom.Where(h => ContainsAnyKey(h, "sammendrag", "summary", "profil", "profile", "karrieresammendrag")).ToArray(),
            Sec.Work => custom.Where(h => ContainsAnyKey(h, "arbeidserfaring", "erfaring", "experience", "work", "employment", "history", "professional")).ToArray(),
            Sec.Education => custom.Where(h => ContainsAnyKey(h, "utdanning", "education", "school", "university", "studies")).ToArray(),
            Sec.Skills => custom.Where(h => ContainsAnyKey(h, "ferdigheter", "skills", "kompetanse", "data", "verktøy")).ToArray(),
            Sec.Languages => custom.Where(h => ContainsAnyKey(h, "språk", "languages", "language")).ToArray(),
            Sec.Volunteer => custom.Where(h => ContainsAnyKey(h, "frivillig", "volunteer")).ToArray(),
            Sec.Certificates => custom.Where(h => ContainsAnyKey(h, "sertifisering", "certifications", "certificates")).ToArray(),
            Sec.Awards => custom.Where(h => ContainsAnyKey(h, "priser", "awards", "award")).ToArray(),
            Sec.Publications => custom.Where(h => ContainsAnyKey(h, "publikasjoner", "publications", "publication")).ToArray(),
            Sec.Interests => custom.Where(h => ContainsAnyKey(h, "interesser", "interests", "hobby", "hobbies")).ToArray(),
            Sec.References => custom.Where(h => ContainsAnyKey(h, "referanser", "references", "referees")).ToArray(),
            Sec.Projects => custom.Where(h => ContainsAnyKey(h, "prosjekter", "projects", "project")).ToArray(),
            _ => []
        };

        // Bruk brukerens overskrifter som passer seksjonen, fall tilbake på standardord hvis ingen passer
        var headers = defaults.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The built-in words are used only when none of the configured headings contains a keyword
        // for this section. A single configured match replaces the whole default list.
        if (headers.Length == 0)
        {
            headers = sec switch
            {
                Sec.Summary => ["sammendrag", "summary", "profil", "profile"],
                Sec.Work => ["arbeidserfaring", "erfaring", "experience", "work"],
                Sec.Education => ["utdanning", "education"],
                Sec.Skills => ["ferdigheter", "skills", "kompetanse"],
                Sec.Languages => ["språk", "languages"],
                Sec.Volunteer => ["frivillig", "volunteer"],
                Sec.Certificates => ["sertifiseringer", "certifications", "certificates"],
                Sec.Awards => ["priser", "awards"],
                Sec.Publications => ["publikasjoner", "publications"],
                Sec.Interests => ["interesser", "interests", "hobby"],
                Sec.References => ["referanser", "references"],
                Sec.Projects => ["prosjekter", "projects"],
                _ => Array.Empty<string>()
            };
        }

        // Each heading is escaped so that characters such as '.' or '+' in a heading match
        // literally. The group is then spliced into larger patterns as one alternation.
        return "(?:" + string.Join("|", headers.Select(Regex.Escape)) + ")";
    }

    private enum Sec
    {
        Summary, Work, Education, Skills, Languages, Volunteer, Awards,
        Certificates, Publications, Interests, References, Projects
    }

    private sealed class SecMap : Dictionary<Sec, List<(int Start, int End)>>
    {
        public SecMap()
        {
            // Every enum value gets an empty list, so map[sec] never throws, even for sections
            // that were never scanned.
            foreach (var s in Enum.GetValues<Sec>())
            {
                this[s] = [];
            }
        }
    }
    /// <summary> Finn alle intervallene for hver seksjon (kan være flere intervaller per seksjon). </summary>
    private static SecMap FindAllSectionRanges(string[] lines)
    {
        var rules = RulesProvider.Current;
        var map = new SecMap();

        void addAll(string[] ls, string headerPattern, List<(int, int)> bucket)
        {
            // The heading must fill the whole line, apart from surrounding whitespace. A heading
            // word embedded in a sentence does not open a section.
            var headerRx = new Regex("^\\s*(?:" + headerPattern + ")\\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            for (int h = 0; h < ls.Length; h++)
            {
                if (!headerRx.IsMatch(ls[h])) continue;

                // The range is half-open, [h+1, e). It excludes the heading line itself and ends
                // at the first separator or heading, or at the end of the text. Every matching
                // heading adds its own range, so one section can own several ranges.
                int s = h + 1;
                int e = ls.Length;
                for (int i = s; i < ls.Length; i++)
                {
                    if (SeparatorLineRx().IsMatch(ls[i]) || rules.HeadingRx.IsMatch(ls[i])) { e = i; break; }
                }
                bucket.Add((s, e));
            }
        }

        // Bruk de dynamiske mønstrene i stedet for hardkodede.
        addAll(lines, DynamicHeaderPattern(Sec.Work), map[Sec.Work]);
        addAll(lines, DynamicHeaderPattern(Sec.Education), map[Sec.Education]);
        addAll(lines, DynamicHeaderPattern(Sec.Skills), map[Sec.Skills]);
        addAll(lines, DynamicHeaderPattern(Sec.Languages), map[Sec.Languages]);
        addAll(lines, DynamicHeaderPattern(Sec.Volunteer), map[Sec.Volunteer]);
        addAll(lines, DynamicHeaderPattern(Sec.Awards), map[Sec.Awards]);
        addAll(lines, DynamicHeaderPattern(Sec.Certificates), map[Sec.Certificates]);
        addAll(lines, DynamicHeaderPattern(Sec.Publications), map[Sec.Publications]);
        addAll(lines, DynamicHeaderPattern(Sec.Interests), map[Sec.Interests]);
        addAll(lines, DynamicHeaderPattern(Sec.References), map[Sec.References]);
        addAll(lines, DynamicHeaderPattern(Sec.Projects), map[Sec.Projects]);

        return map;
    }

    /// <summary>
    /// Half-open test: S is inside and E is not, matching the ranges built in FindAllSectionRanges.
    /// </summary>
    private static bool InAny((int S, int E) r, int i) => i >= r.S && i < r.E;
    private static bool InAny(List<(int S, int E)> ranges, int i) => ranges.Any(r => InAny(r, i));

    /// <summary>
    /// True when line i falls inside any section other than the excluded ones. The merged spans use
    /// this to drop lines that belong to a different section.
    /// </summary>
    private static bool InAnyExcept(SecMap map, int i, params Sec[] except)
    {
        var ex = new HashSet<Sec>(except);
        foreach (var kv in map)
        {
            if (ex.Contains(kv.Key)) continue;
            if (InAny(kv.Value, i)) return true;
        }
        return false;
    }

    private static IEnumerable<int> IndicesFor(string[] lines, SecMap sec, Sec target, bool includeUnlabeledOutsideOthers)
    {
        // Each half-open range is expanded to its indices. Overlapping ranges yield the same index
        // more than once, and the order follows the ranges, not the document.
        var inTarget = sec[target].SelectMany(r => Enumerable.Range(r.Start, r.End - r.Start));

        if (!includeUnlabeledOutsideOthers) return inTarget;

        // A line counts as unlabeled when it lies in no other section's range and is not a
        // heading. Lines inside the target's own ranges are not excluded here, so they come out
        // of both sequences; Distinct keeps each index once, at its first place.
        var unlabeled = Enumerable.Range(0, lines.Length)
            .Where(i => !InAnyExcept(sec, i, target) && !IsHeading(lines[i])); // <-- holde IsHeading

        return inTarget.Concat(unlabeled).Distinct();
    }

    /// <summary> Hvis en seksjon ikke finnes, returnerer vi (-1, -1). </summary>
    private static (int Start, int End) MergeRangesOrWhole(List<(int, int)> ranges, int length)
    {
        // Several ranges collapse into one span from the lowest start to the highest end, so any
        // lines between them are included too. For example, (3,6) and (10,12) give (3,12). Callers
        // therefore skip lines owned by other sections with InAnyExcept.
        if (ranges.Count == 0) return (-1, -1);
        // merge til [min,max] for enkel indeksing
        int s = ranges.Min(r => r.Item1);
        int e = ranges.Max(r => r.Item2);
        // Clamped to [0, length] so callers can loop from start to end without bounds checks.
        return (Math.Max(0, s), Math.Min(length, e));
    }

    // ---------------- Main entry ----------------
    public static string Convert(string raw)
    {
        // Normalisation must come before splitting so that line indices in sec match the lines
        // every extractor reads.
        var norm = Normalize(raw);
        var lines = norm.Split('\n');
        var sec = FindAllSectionRanges(lines);

        var basics = BuildBasics(norm);                  // uendret API
        var work = ExtractWork(norm, lines, sec);      // bruker alle Arbeidserfaring-seksjoner
        var edu = ExtractEducation(norm, lines, sec);  // alle Utdanning-seksjoner
        var skills = ExtractSkills(norm, lines, sec);  // alle Skills-seksjoner
        var langs = ExtractLanguages(norm, lines, sec);  // alle Languages-seksjoner
        var vol = ExtractVolunteer(norm, lines, sec);    // alle Frivillig-seksjoner
        var awards = ExtractAwards(norm, lines, sec);
        var certificates = ExtractCertificates(norm, lines, sec);
        var publications = ExtractPublications(norm, lines, sec);
        var interests = ExtractInterests(norm, lines, sec);
        var references = ExtractReferences(norm, lines, sec);
        var projects = ExtractProjects(norm, lines, sec);

        // Etter innsamling av alle seksjoner
        var dict = (Dictionary<string, object?>?)PruneNulls(Dict(
            ("basics", basics),
            ("work", NullIfEmpty(work)),
            ("education", NullIfEmpty(edu)),
            ("skills", NullIfEmpty(skills)),
            ("languages", NullIfEmpty(langs)),
            ("volunteer", NullIfEmpty(vol)),
            ("awards", NullIfEmpty(awards)),
            ("certificates", NullIfEmpty(certificates)),
            ("publications", NullIfEmpty(publications)),
            ("interests", NullIfEmpty(interests)),
            ("references", NullIfEmpty(references)),
            ("projects", NullIfEmpty(projects))
        )) ?? [];

        var jsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        return JsonSerializer.Serialize(dict, jsonOpts);
    }


    // ---------- BASICS ----------

    private static Dictionary<string, object?> BuildBasics(string raw)
    {
        var lines = raw.Split('\n');
        var name = GuessName(lines);
        // Takes only the first match. Value is "" when nothing matches, and IsEmail then turns
        // that into null.
        var email = EmailRx().Match(raw).Value;
        var phone = PhoneRx().Match(raw).Value;
        var summary = ExtractSummary(raw);
        var primaryUrl = ExtractPrimaryUrl(raw);
        var label = TryFirstRole(raw);
        var (address, postalCode, city, countryCode, region) = GuessLocation(lines);

        var locationDict = (address, postalCode, city, countryCode, region) switch
        {
            (null, null, null, null, null) => null,
            _ => Dict(
                ("address", address),
                ("postalCode", postalCode),
                ("city", city),
                ("countryCode", countryCode),
                ("region", region)
            )
        };

        // location is not part of the returned basics.
        return Dict(
            ("name", string.IsNullOrWhiteSpace(name) ? null : name),
            ("label", label),
            ("email", IsEmail(email) ? email : null),
            ("phone", string.IsNullOrWhiteSpace(phone) ? null : phone.Trim()),
            ("url", primaryUrl),
            ("summary", summary),
            ("profiles", NullIfEmpty(BuildProfiles(raw)))
        );
    }

    private static string GuessName(string[] lines)
    {
        foreach (var l in lines)
        {
            var t = l.Trim();
            if (string.IsNullOrEmpty(t)) continue;

            // Prefiks «Navn:» / «Name:»
            t = Regex.Replace(t, @"^(navn|name)\s*[:\-]\s*", string.Empty, RegexOptions.IgnoreCase);

            // Accepts names from 3 to 79 characters. The first non-blank line that passes every
            // filter wins, and later lines are never considered.
            if (t.Length <= 2 || t.Length >= 80) continue;
            if (!char.IsLetter(t[0])) continue;
            if (t.Contains('@')) continue;
            if (Regex.IsMatch(t, @"\d")) continue;
            // Skips lines like "CV" or "Curriculum Vitae" titles. The test is case-insensitive, so
            // any word containing "cv" is skipped as well.
            if (t.Contains("CV", StringComparison.OrdinalIgnoreCase)) continue;

            return CultureTitle(t);
        }
        return string.Empty;
    }

    /// <summary>
    /// Sjekker de øverste 10 linjene etter noe som ligner på en adresse
    /// (linjer som starter med "Adresse:", "Address:" eller gata/postnr+by).
    /// Returnerer (address, postalCode, city, countryCode, region).
    /// </summary>
    private static (string? address, string? postalCode, string? city, string? countryCode, string? region) GuessLocation(string[] lines)
    {
        // Only the first 10 lines are searched, and only a line starting with "Adresse" or
        // "Address" is used.
        foreach (var l in lines.Take(10))  // søk de første 10 linjene
        {
            var t = l.Trim();
            if (t.StartsWith("Adresse", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("Address", StringComparison.OrdinalIgnoreCase))
            {
                // Splitt på første kolon eller bindestrek
                var parts = t.Split(new[] { ':', '-' }, 2);
                var addrString = parts.Length > 1 ? parts[1].Trim() : t;

                // Regex for å fange opp gateadresse, postnr og by
                // Eksempel «Gatenavn 1, 0000 By»:
                //  - address = «Gatenavn 1»
                //  - postal = «0000»
                //  - city = «By»
                var m = Regex.Match(
                    addrString,
                    @"(?<address>.*?)(?:,\s*)?(?<postal>\d{4})?\s*(?<city>[A-Za-zÆØÅæøå .\-]+)?$"
                );

                var addr = m.Groups["address"].Success
                    ? m.Groups["address"].Value?.Trim().TrimEnd(',')
                    : addrString;

                string? post = m.Groups["postal"].Success ? m.Groups["postal"].Value : null;
                string? city = m.Groups["city"].Success
                    ? m.Groups["city"].Value?.Trim()
                    : null;

                // Vi kan sette region og countryCode til default:
                //  - countryCode som «NO»
                //  - region som null (eller du kan f.eks. sette «Vest-Agder» om du kjenner den).
                return (
                    Clean(addr),
                    Clean(post),
                    Clean(city),
                    "NO",
                    null
                );
            }
        }
        // Hvis vi ikke finner noen adresse-linje i topp:
        return (null, null, null, null, null);
    }

    private static string? Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Fjern eventuelt dobbel space
        s = Regex.Replace(s, @"\s{2,}", " ");
        return s.Length == 0 ? null : s;
    }

    private static string? ExtractPrimaryUrl(string raw)
    {
        // Offentlig LinkedIn:  (https?://(www.)?linkedin.com/in/xyz  ELLER  linkedin.com/in/xyz)
        var liMatch = Regex.Match(
            raw,
            @"(https?://(www\.)?linkedin\.com/\S+|linkedin\.com/\S+)",
            RegexOptions.IgnoreCase
        );
        // A LinkedIn link is preferred over any earlier URL in the text.
        if (liMatch.Success)
        {
            var value = liMatch.Value;
            return value.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? value
                : "https://" + value;
        }

        // Hvis ikke LinkedIn, behold fallback på første URL:
        var match = UrlRx().Match(raw);
        if (!match.Success) return null;
        var u = match.Value;
        return u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u : "https://" + u;
    }

    private static object[] BuildProfiles(string raw)
    {
        var list = new List<Dictionary<string, string>>();
        foreach (Match m in Regex.Matches(raw, @"(https?://\S+|www\.\S+)", RegexOptions.IgnoreCase))
        {
            var u = m.Value;
            if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) u = "https://" + u;

            // The network is guessed from a substring of the URL. Anything unrecognised is
            // labelled "Web".
            var network =
                u.Contains("linkedin", StringComparison.OrdinalIgnoreCase) ? "LinkedIn" :
                u.Contains("github", StringComparison.OrdinalIgnoreCase) ? "GitHub" :
                u.Contains("twitter", StringComparison.OrdinalIgnoreCase) ? "Twitter" : "Web";

            list.Add(new() { ["network"] = network, ["username"] = string.Empty, ["url"] = u });
        }

        // At most 3 profiles are kept, in order of appearance. The empty username is removed by
        // PruneNulls.
        return [.. list.Take(3).Cast<object>()];
    }

    private static string? TryFirstRole(string raw)
    {
        var rules = RulesProvider.Current;

        var lines = raw.Split('\n');
        foreach (var line in lines)
        {
            var l = line.Trim();
            // The label comes from the first dated line whose remaining text contains a known
            // title.
            var m = rules.DateSpanRx.Match(l);
            if (!m.Success) continue;
            var rest = m.Groups["rest"].Value;
            var pos = ExtractPosition(rest);
            if (!string.IsNullOrWhiteSpace(pos)) return pos; // første rolle funnet
        }
        return null;
    }


    private static string? ExtractSummary(string raw)
    {
        var rules = RulesProvider.Current;

        // 1) Normaliser og split
        string[] Lines(string s) =>
            s.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Select(l => l.TrimEnd()).ToArray();

        var lines = Lines(raw);

        // 2) Hopp helt øverst: tomrom, kontaktlinjer, navn (linje 1), separatorer
        int i = 0;
        for (; i < lines.Length; i++)
        {
            var t = lines[i];
            if (
                i == 0 ||
                string.IsNullOrWhiteSpace(t) ||
                rules.ContactLineRx.IsMatch(t) ||
                SeparatorLineRx().IsMatch(t)
            )
            {
                continue;
            }
            break;
        }

        // 3) Forsøk eksplisitt Profil/-Sammendrag/Personlig informasjon...
        //    (Case-insensitive, må være på egen linje)
        var escaped = "(?:" + DynamicHeaderPattern(Sec.Summary) + ")";
        var sumHeaderRx = new Regex(
            @"^\s*" + escaped + @"\s*:?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );

        int start = -1, end = lines.Length;

        // The header search starts after the leading block of blank, contact and separator lines,
        // so a contact line that happens to read like a heading is not taken as the summary
        // header.
        for (int k = i; k < lines.Length; k++)
        {
            if (SeparatorLineRx().IsMatch(lines[k])) continue;

            if (sumHeaderRx.IsMatch(lines[k]))
            {
                start = k + 1;
                // If no separator or heading follows, end stays at lines.Length and the summary
                // runs to the end of the text. TrimToSentences caps it later.
                for (int j = start; j < lines.Length; j++)
                {
                    if (SeparatorLineRx().IsMatch(lines[j]) || IsHeading(lines[j]))
                    { end = j; break; }
                }
                break;
            }
        }

        // 4) Hvis ingen overskrift, fall tilbake til seksjonstart etter kontaktlinjer + heuristikk
        if (start < 0)
        {
            // Hopp igjen over tomrom/separatorer i starten
            start = i;
            while (start < lines.Length &&
                   (string.IsNullOrWhiteSpace(lines[start]) || SeparatorLineRx().IsMatch(lines[start]) || IsHeading(lines[start])))
            {
                start++;
            }

            // Finn til neste overskrift eller separator
            end = start;
            while (end < lines.Length)
            {
                if (string.IsNullOrWhiteSpace(lines[end]) ||
                    SeparatorLineRx().IsMatch(lines[end]) ||
                    (IsHeading(lines[end]) && end != start))
                    break;
                end++;
            }
        }

        // 5) Guard for tom/ufulliggende blokk
        if (start >= lines.Length || start >= end) return null;

        // 6) Samle profilteksten. The lines stay apart until the bullets below are replaced, so a
        // bullet on any line is found, not only on the first.
        var block = string.Join("\n",
            lines[start..end]
                .Where(l => !rules.ContactLineRx.IsMatch(l) && !SeparatorLineRx().IsMatch(l))
                .Select(l => l.Trim()));

        // 7) Rydding: bullets → «. », doble mellomrom, doble punktum, avsluttende punktum
        block = Regex.Replace(block, @"(?m)\n?^\s*[•\-\*\u2022]\s+", ". ");
        block = Regex.Replace(block, @"\s+", " ").Trim();
        // Collapses runs such as ". ." or ".." into a single ". ". Without this, the bullet
        // replacement above could create them.
        block = Regex.Replace(block, @"(?:\.\s*){2,}", ". ");

        if (block.Length == 0) return null;
        // A closing punctuation mark is appended so TrimToSentences sees at least one complete
        // sentence.
        if (!Regex.IsMatch(block, @"[.!?]\s*$")) block += ".";

        // 8) Korter ned
        block = TrimToSentences(block, maxSentences: 3, maxChars: 400);

        // 9) Fjern evt. inline mail/telefon/url som slapp gjennom
        block = Regex.Replace(block, EmailRx().ToString(), string.Empty, RegexOptions.IgnoreCase).Trim();
        block = Regex.Replace(block, PhoneRx().ToString(), string.Empty, RegexOptions.IgnoreCase).Trim();
        block = Regex.Replace(block, UrlRx().ToString(), string.Empty, RegexOptions.IgnoreCase).Trim();
        block = Regex.Replace(block, @"\s{2,}", " ").Trim();

        return block.Length > 0 ? block : null;
    }

    // ---------- WORK ----------
    private static object[] ExtractWork(string raw, string[] lines, SecMap sec)
    {
        var rules = RulesProvider.Current;

        var work = new List<Dictionary<string, object?>>();

        // Finn alle intervall for «Arbeidserfaring» og skann hele unionen
        var indices = IndicesFor(lines, sec, Sec.Work, includeUnlabeledOutsideOthers: true);

        foreach (var i in indices)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;

            var m = rules.DateSpanRx.Match(line);
            if (!m.Success) continue;

            var from = NormalizeDate(m.Groups["from"].Value);
            var toRaw = m.Groups["to"].Value;
            // An open-ended span ("nå", "present", "current") becomes an empty string. PruneNulls
            // later drops it, so no endDate is written.
            var end = Regex.IsMatch(toRaw, @"nå|present|current", RegexOptions.IgnoreCase) ? string.Empty : NormalizeDate(toRaw);
            var rest = m.Groups["rest"].Value.Trim();

            // Prøv å la Rules høste arbeidsgiver først…
            var employer = TryGetEmployer(rest, i + 1 < lines.Length ? lines[i + 1] : null);

            // Topptitle (første treff i linja)
            var position = ExtractPosition(rest);

            // Hvis tittelen ikke sitter på samme linje, prøv linja rett etter datoene (ofte «Tittel – Bedrift»)
            if (position == null)
            {
                position = ExtractPosition(i + 1 < lines.Length ? lines[i + 1] : string.Empty);
            }

            var url = UrlRx().Match(rest);

            // Takes up to 6 bullet lines directly below the date line. CollectBullets stops at a
            // blank line, a heading, a separator, the next date line or a "Word:" line.
            var highlights = CollectBullets(lines, i + 1, 6);

            work.Add(new()
            {
                ["name"] = employer ?? "Unknown",
                ["position"] = position,
                ["startDate"] = from,
                ["endDate"] = end,
                ["url"] = url.Success ? NormalizeUrl(url.Value) : null,
                ["summary"] = null,
                ["highlights"] = highlights.Length == 0 ? null : highlights
            });
        }

        // Fjern duplikater og sorter nyeste først
        work = work
            .DistinctBy(x => string.Join("|",
                x.GetValueOrDefault("name"),
                x.GetValueOrDefault("position"),
                x.GetValueOrDefault("startDate"),
                x.GetValueOrDefault("endDate")))
            .ToList();

        // Newest first, by ordinal comparison of the startDate strings in descending order.
        // "2021-05" sorts before "2021", and entries without a start date compare as "" and end up
        // last.
        work.Sort((x, y) =>
        {
            var xs = x.TryGetValue("startDate", out var xv) ? xv?.ToString() ?? string.Empty : string.Empty;
            var ys = y.TryGetValue("startDate", out var yv) ? yv?.ToString() ?? string.Empty : string.Empty;
            return string.Compare(ys, xs, StringComparison.Ordinal);
        });

        return [.. work.Cast<object>()];
    }

    // ---------------- Work ----------------
    private static string? TryGetEmployer(string lineRest, string? nextLine)
    {
        var rules = RulesProvider.Current;

        // 1) Splitt segmenter og trim
        var segs = lineRest
            .Split([" — ", " – ", " - ", ":", ";", "|"], StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(s => s.Split(','))   // men også skjelle på komma
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

        // 2) Fjern segmenter som er eks. titler
        var segsWithoutTitles = segs.Where(s => !rules.KnownTitleRx.IsMatch(s)).ToList();

        // 2a) Eksplisitt org-hint (AS/ASA/Inc/GmbH/consulting ...)
        var byOrgHint = segsWithoutTitles.FirstOrDefault(s => rules.OrgHintRx.IsMatch(s));
        // The order of tests sets priority: an org hint on the same line wins, then a capitalised
        // multi-word segment, then the next line, and finally the last segment.
        if (!string.IsNullOrEmpty(byOrgHint)) return byOrgHint;

        // 2b) Samme linje uten titler
        static bool LooksLikeOrg(string s)
        {
            var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // p[0] is safe because RemoveEmptyEntries leaves no empty tokens.
            int upperTokens = parts.Count(p => char.IsLetter(p[0]) && char.IsUpper(p[0]));
            // Requires at least two words and at least two capitalised words. For example, "Acme
            // Data AS" qualifies, while "konsulent" does not.
            return parts.Length >= 2 && upperTokens >= 2; // minst to ord med stor forbokstav
        }
        var byOrgLikeSegment = segsWithoutTitles.FirstOrDefault(LooksLikeOrg);
        if (!string.IsNullOrEmpty(byOrgLikeSegment)) return byOrgLikeSegment;

        if (!string.IsNullOrWhiteSpace(nextLine))
        {
            var next = nextLine.Trim();

            // 3) Samme regel for neste linje (hvis den også kommer med en tittel foran)
            if (rules.OrgHintRx.IsMatch(next)) return next;
            if (LooksLikeOrg(next) && !rules.KnownTitleRx.IsMatch(next)) return next;
        }

        // 4) Siste fallback: bruk helt til slutt den siste delen av linjen hvis den ikke er en tittel
        var last = segsWithoutTitles.LastOrDefault();
        // The known-title check repeats here, although the list has already been filtered.
        if (!string.IsNullOrEmpty(last) && !rules.KnownTitleRx.IsMatch(last)) return last;

        return null;
    }

    private static string? ExtractPosition(string s)
    {
        var rules = RulesProvider.Current;
        var m = rules.KnownTitleRx.Match(s);
        if (!m.Success) return null;

        return CultureTitle(m.Value);
    }

    // ---------- VOLUNTEER ----------
    private static object[] ExtractVolunteer(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.Volunteer], lines.Length);
        if (start < 0) return [];

        var volunteer = new List<Dictionary<string, object?>>();
        var taken = 0; // bullet lines below the last entry that are already its highlights

        for (var i = start; i < end; i++)
        {
            // The merged span can cover lines from other sections, so those lines are skipped.
            if (InAnyExcept(sec, i, Sec.Volunteer)) continue; //skip linjer som tilhører andre seksjoner

            var line = lines[i].Trim();
            if (line.Length == 0) continue;

            // A bullet line under an entry is one of its highlights, not an entry of its own.
            var bullet = Regex.IsMatch(line, @"^[-•*]\s+");
            if (bullet && taken > 0) { taken--; continue; }

            var m = Regex.Match(
                line,
                @"(?<from>\d{4}(?:[./-]\d{1,2})?)\s*(?:–|-|til|to|->)\s*(?<to>\d{4}(?:[./-]\d{1,2})?|nå|present|current)",
                RegexOptions.IgnoreCase
            );

            // Each other line is still added even without a date span, with null dates.
            string? from = m.Success ? NormalizeDate(m.Groups["from"].Value) : null;
            string? to = m.Success
                ? (Regex.IsMatch(m.Groups["to"].Value, @"^(nå|present|current)$", RegexOptions.IgnoreCase)
                    ? null
                    : NormalizeDate(m.Groups["to"].Value))
                : null;

            // URL (hvis det står i raden)
            var urlMatch = UrlRx().Match(line);
            string? url = urlMatch.Success ? NormalizeUrl(urlMatch.Value) : null;

            // Organisasjon / Rolle (best effort: del på komma)
            string? position = null;  // Rolle
            string? organization = null;  // Organisasjon
            var parts = line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Position and organization are filled only when the line has at least two
            // comma-separated parts. The first part is the role, and the second is the
            // organisation.
            if (parts.Length >= 2)
            {
                position = ExtractPosition(parts[0]) ?? parts[0];
                organization = parts[1];
            }

            // A bullet entry's following bullets are entries like it, not its highlights.
            var highlights = bullet ? [] : CollectBullets(lines, i + 1, 4, stopAtText: true);
            taken = highlights.Length;

            volunteer.Add(new()
            {
                ["organization"] = organization,
                ["position"] = position,
                ["url"] = url,
                ["startDate"] = from,
                ["endDate"] = to,
                ["summary"] = null,
                ["highlights"] = highlights.Length == 0 ? null : highlights
            });
        }

        return [.. volunteer.Cast<object>()];
    }

    // ---------- EDUCATION ----------
    /// <summary>
    /// Scanner hele dokumentet igjen, identifiserer alle linjer som matcher datoformatet,
    /// og prøver å hive ut institution, area, studyType ved å se på innholdet.
    /// </summary>
    private static object[] ExtractEducation(string raw, string[] lines, SecMap sec)
    {
        var edu = new List<Dictionary<string, object?>>();

        var indices = IndicesFor(lines, sec, Sec.Education, includeUnlabeledOutsideOthers: true);

        foreach (var i in indices)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;

            // Both ends must be numeric years, optionally with a month. Spans ending in "nå" or
            // "present" are not recorded as education.
            var m = Regex.Match(
                line,
                @"(?<from>\d{4}(?:[./-]\d{1,2})?)\s*(?:–|-|til|to|->)\s*(?<to>\d{4}(?:[./-]\d{1,2})?)",
                RegexOptions.IgnoreCase
            );
            if (!m.Success) continue;

            var startDate = NormalizeDate(m.Groups["from"].Value);
            var endDate = NormalizeDate(m.Groups["to"].Value);

            // Forsøk å finne institusjon
            var institution = TryPickInstitution(line) ?? TryPickInstitution(i + 1 < lines.Length ? lines[i + 1] : string.Empty);

            // Finn fag
            string? area = TryPickArea(line) ?? TryPickArea(i + 1 < lines.Length ? lines[i + 1] : string.Empty);

            // Studeringsnivå (master, bachelor, …)
            string? studyType = TryPickStudyType(line) ?? TryPickStudyType(i + 1 < lines.Length ? lines[i + 1] : string.Empty);

            edu.Add(new()
            {
                ["institution"] = institution ?? "Ukjent institusjon",
                ["area"] = area,
                ["studyType"] = studyType,
                ["startDate"] = startDate,
                ["endDate"] = endDate
            });
        }

        return [.. edu.Cast<object>()];
    }

    /// <summary>
    /// På en linje hvor vi allerede har konstatert at den matcher en dato, prøver å finne institusjon.
    /// Dette er best-effort: bruker en heuristikk som ser etter «Universitet» eller «Høgskolen».
    /// </summary>
    private static string? TryPickInstitution(string s)
    {
        var m = Regex.Match(s, @"(Universitet(et)? i [A-ZÆØÅ][\p{L}\- ]+|Høgskol(en)? i [A-ZÆØÅ][\p{L}\- ]+|[A-ZÆØÅ][\p{L}\- ]+ (Universitet|University|Høgskolen|College))");
        return m.Success ? m.Value.Trim() : null;
    }

    /// <summary>
    /// Prøv å trekke ut felt/fag (f.eks. “Informasjonssystemer”, “Økonomi”, “Datateknologi” …).
    /// Best effort via heuristiske regex. Gjøres for hver «utdanning»-linje.
    /// </summary>
    private static string? TryPickArea(string s)
    {
        // Kjente fag.
        var m = Regex.Match(
            s,
            @"(informatikk|datateknologi|økonomi|informasjonssystemer|pedagogikk|helsefag|rettsvitenskap|statistikk|markedsføring)",
            RegexOptions.IgnoreCase
        );
        return m.Success ? CultureTitle(m.Value) : null;
    }

    /// <summary>
    /// Prøv å trekke ut studieretning/grade type (f.eks. «Master», «Bachelor», «PhD» osv.).
    /// </summary>
    private static string? TryPickStudyType(string s)
    {
        var m = Regex.Match(
            s,
            @"(master|bachelor|ph\.?d|doktorgrad|fagskole|årsstudium)",
            RegexOptions.IgnoreCase
        );
        return m.Success
            ? CultureTitle(m.Value.Replace("ph.d", "PhD", StringComparison.OrdinalIgnoreCase))
            : null;
    }

    // ---------- CERTIFICATES ----------

    private static object[] ExtractCertificates(string raw, string[] lines, SecMap sec)
    {
        // Samme logikk som for prosjekter: kun innenfor avgrensede seksjoner
        var (start, end) = MergeRangesOrWhole(sec[Sec.Certificates], lines.Length);
        if (start < 0) return Array.Empty<object>();

        var certs = new List<Dictionary<string, object?>>();

        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.Certificates)) continue;

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // hopp over typiske headere/underinndelinger (f.eks. «Områder:», «Tidligere:», «Utmerkelser:»)
            if (Regex.IsMatch(line, @"^\w+\s*:$")) continue;

            // fjern bullets/†/etc. ved start
            string cleaned = line.TrimStart(new[] { '-', '•', '*', ' ' }).Trim();

            // dato (år, dd.mm.yyyy, yyyy-mm-dd …)
            var md = Regex.Match(cleaned, @"\b(20\d{2}|19\d{2})(?:[-./]\d{1,2})?\b");
            string? date = md.Success ? NormalizeDate(md.Value) : null;

            // utsteder i parentes på slutten: «... (Utsteder AS)»
            string? issuer = null;
            // Only a parenthesis at the very end counts as the issuer, and it is then removed from
            // the name.
            var mi = Regex.Match(cleaned, @"\((?<issuer>[^)]+)\)$");
            if (mi.Success)
            {
                issuer = mi.Groups["issuer"].Value.Trim();
                cleaned = cleaned.Substring(0, mi.Index).Trim();
            }

            // The URL is taken from the original line, not from the cleaned name, which can still
            // contain it.
            var urlMatch = UrlRx().Match(line);
            string? url = urlMatch.Success ? NormalizeUrl(urlMatch.Value) : null;

            certs.Add(new Dictionary<string, object?>
            {
                ["name"] = cleaned,
                ["date"] = date,
                ["url"] = url,
                ["issuer"] = issuer
            });
        }

        return certs.Cast<object>().ToArray();
    }

    // ---------- AWARDS ----------

    private static object[] ExtractAwards(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.Awards], lines.Length);
        if (start < 0) return [];

        var awards = new List<Dictionary<string, object?>>();

        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.Awards)) continue;                 // 🔧 hopp over linjer i IKKE-Awards

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            string cleaned = line.TrimStart(new[] { '-', '•', '*', ' ' }).Trim();

            var mDate = Regex.Match(cleaned, @"\b(20\d{2}|19\d{2})(?:[-./]\d{1,2}(?:[-./]\d{1,2})?)?\b");
            string? date = mDate.Success ? NormalizeDate(mDate.Value) : null;

            awards.Add(new()
            {
                ["title"] = cleaned,
                ["date"] = date,
                ["awarder"] = null,
                ["summary"] = null
            });
        }

        return awards.Cast<object>().ToArray();
    }

    // ---------- PUBLICATIONS ----------
    // Løs parser for publikasjoner/bøker/artikler.
    // Begrenser til dedikert seksjon hvis overskriften finnes;
    // ellers returneres ingenting.

    private static object[] ExtractPublications(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.Publications], lines.Length);
        if (start < 0) return [];

        var pubs = new List<Dictionary<string, object?>>();

        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.Publications)) continue;

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // Finn eventuell URL i linjen
            var urlMatch = UrlRx().Match(line);
            string? url = urlMatch.Success ? NormalizeUrl(urlMatch.Value) : null;

            // Dato (f.eks. 2021, 2021-05, 2021-05-10…)
            var dateMatch = Regex.Match(line, @"\b(20\d{2}|19\d{2})(?:[-./]\d{1,2}(?:[-./]\d{1,2})?)?\b");
            string? date = dateMatch.Success ? NormalizeDate(dateMatch.Value) : null;

            var name = line.TrimStart(new[] { '-', '•', '*', ' ' }).Trim();

            pubs.Add(new()
            {
                ["name"] = name,
                ["publisher"] = null,
                ["releaseDate"] = date,
                ["url"] = url,
                ["summary"] = null
            });
        }

        return [.. pubs.Cast<object>()];
    }

    // ---------------- Interests ----------------
    private static object[] ExtractInterests(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.Interests], lines.Length);
        if (start < 0) return [];

        // Samle og dedupe
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.Interests)) continue;

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            if (Regex.IsMatch(line, @"^[-•*]\s+"))          // bullet-linje
            {
                names.Add(Regex.Replace(line, @"^[-•*]\s+", string.Empty).Trim());
                continue;
            }

            if (Regex.IsMatch(line, @"^\w+\s*:$"))          // «Personlige temaer:»
                continue; // hopp over underoverskriften

            // Valgfritt: komma-separerte lister på én linje
            foreach (var part in SplitCommaList(line))
                names.Add(part);
        }

        // No entries produces an empty array, so the key is dropped rather than written as an
        // empty group.
        if (names.Count == 0) return [];

        // Interests i standalone-format
        var interest = new Dictionary<string, object?>
        {
            ["name"] = "Personlig",
            ["keywords"] = names.ToArray()
        };

        return [interest]; // <-- returner med én oppføring
    }


    // ---------------- References ----------------

    private static object[] ExtractReferences(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.References], lines.Length);
        if (start < 0) return [];

        var refs = new List<Dictionary<string, object?>>();
        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.References)) continue;

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // Del opp på ":" (første) så vi kan få navn/relasjon + kontakt i samme feltet 'reference'.
            var colonIdx = line.IndexOf(':');
            // A leading colon (index 0) is treated as no colon, so the whole line becomes the
            // name.
            var namePart = colonIdx > 0 ? line.Substring(0, colonIdx).Trim() : line;
            var restPart = colonIdx > 0 && colonIdx + 1 < line.Length ? line[(colonIdx + 1)..].Trim() : null;

            refs.Add(new()
            {
                ["name"] = namePart,
                ["reference"] = string.IsNullOrWhiteSpace(restPart) ? null : restPart
            });
        }
        return [.. refs.Cast<object>()];
    }

    // ----------------  Projects ---------------- 

    private static object[] ExtractProjects(string raw, string[] lines, SecMap sec)
    {
        var (start, end) = MergeRangesOrWhole(sec[Sec.Projects], lines.Length);
        if (start < 0) return [];

        var projects = new List<Dictionary<string, object?>>();
        var taken = 0; // bullet lines below the last project that are already its highlights
        for (int i = start; i < end; i++)
        {
            if (InAnyExcept(sec, i, Sec.Projects)) continue;

            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // A bullet line under a project is one of its highlights, not a project of its own.
            var bullet = Regex.IsMatch(line, @"^[-•*]\s+");
            if (bullet && taken > 0) { taken--; continue; }

            // URL (hvis linjen har en)
            var urlMatch = UrlRx().Match(line);
            string? url = urlMatch.Success ? NormalizeUrl(urlMatch.Value) : null;

            // Enkel dato-støtte i tittel (f.eks. "API Gateway 2022-2024" eller "(2021–nå)")
            var mDates = Regex.Match(
                line,
                @"(?<from>\d{4}(?:[./-]\d{1,2})?)\s*(?:–|-|til|to|->)\s*(?<to>\d{4}(?:[./-]\d{1,2})?|nå|present|current)",
                RegexOptions.IgnoreCase
            );
            string? startDate = mDates.Success ? NormalizeDate(mDates.Groups["from"].Value) : null;
            string? endDate = mDates.Success
                ? (Regex.IsMatch(mDates.Groups["to"].Value, @"^(nå|present|current)$", RegexOptions.IgnoreCase)
                    ? null
                    : NormalizeDate(mDates.Groups["to"].Value))
                : null;

            // Prosjektnavn (fjern bullets)
            var name = line.TrimStart(new[] { '-', '•', '*', ' ' }).Trim();

            // Samle highlights; a bullet project's following bullets are projects like it
            var highlights = bullet ? [] : CollectBullets(lines, i + 1, 5, stopAtText: true);
            taken = highlights.Length;

            projects.Add(new()
            {
                ["name"] = name,
                ["description"] = null,
                ["highlights"] = highlights.Length == 0 ? null : highlights,
                ["keywords"] = null,
                ["startDate"] = startDate,
                ["endDate"] = endDate,
                ["url"] = url,
                ["roles"] = null,
                ["entity"] = null,
                ["type"] = null
            });
        }

        return [.. projects.Cast<object>()];
    }

    // ---------------- Languages ----------------

    private static object[] ExtractLanguages(string raw, string[] lines, SecMap sec)
    {
        var rules = RulesProvider.Current;

        // Lagre kandidater i rekkefølge så vi kan foretrekke den med høyest fluency.
        var candidates = new List<Dictionary<string, string>>();

        // --- A) Eksplisitte mentions (Norsk, Engelsk, Flytende, C2 …) ---
        foreach (var rule in rules.LanguageRx)
        {
            // Each rule is checked against the whole text, and only its first match is used. This
            // means a language mentioned anywhere becomes a candidate, not only in the Languages
            // section.
            var m = rule.Rx.Match(raw);
            if (!m.Success) continue;

            if (rule.Rule.Fluency != null)
            {
                // eksplisitt nivå (Flytende/C-nivå)
                candidates.Add(new()
                {
                    ["language"] = rule.Rule.Name,
                    ["fluency"] = rule.Rule.Fluency!
                });
            }
            else
            {
                candidates.Add(new()
                {
                    ["language"] = rule.Rule.Name,
                    // uten eksplisitt nivå setter vi ingenting her;
                    // nivået kan komme fra språkseksjonen under.
                });
            }
        }

        // --- B) Språkseksjonen (“Språk: Norsk – C2, Engelsk – B2 …”) ---
        // Kun innenfor seksjon
        foreach (var (s, e) in sec[Sec.Languages])
        {
            for (int i = s; i < e; i++)
            {
                var t = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(t)) continue;
                if (Regex.IsMatch(t, @"^\w+\s*:$")) continue;

                // Each comma-separated part is one language. "Norsk – C2" gives the language
                // "Norsk" and the fluency "C2"; a part without a dash gets an empty fluency.
                foreach (var part in SplitCommaList(t))
                {
                    var m = Regex.Match(part, @"^(?<lang>[A-Za-zÆØÅæøå \-]+)\s*[–\-]\s*(?<fluency>.+)$");
                    if (m.Success)
                    {
                        var lang = CultureTitle(m.Groups["lang"].Value.Trim());
                        var level = m.Groups["fluency"].Value.Trim();
                        candidates.Add(new() { ["language"] = lang, ["fluency"] = level });
                        continue;
                    }

                    // komma-liste uten nivå på samme linje
                    candidates.Add(new() { ["language"] = CultureTitle(part), ["fluency"] = string.Empty });
                }
            }
        }

        // --- Dedupe: behold tuple med ikke-tom fluency hvis finnes ---
        return candidates
            .GroupBy(x => x["language"].ToLowerInvariant())
            .Select(g =>
            {
                var first = g.First();
                var best = g.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.GetValueOrDefault("fluency"))) ?? first;
                return (object)new Dictionary<string, string>
                {
                    ["language"] = best["language"],
                    ["fluency"] = best.GetValueOrDefault("fluency") ?? string.Empty
                };
            })
            .ToArray();
    }

    // ---------- SKILLS ----------

    private static object[] ExtractSkills(string raw, string[] lines, SecMap sec)
    {
        var skills = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) Eksplisitte seksjoner (kan finnes flere)
        foreach (var (start, end) in sec[Sec.Skills])
        {
            for (int i = start; i < end; i++)
            {
                var line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                if (Regex.IsMatch(line, @"^[-•*]\s+"))
                {
                    skills.Add(NormalizeSkill(Regex.Replace(line, @"^[-•*]\s+", string.Empty)));
                    continue;
                }

                if (Regex.IsMatch(line, @"^\w+\s*:$")) continue; // overskrift
                foreach (var part in SplitCommaList(line))
                    skills.Add(NormalizeSkill(part));
            }
        }

        // 2) Globale bullets
        foreach (Match m in Regex.Matches(raw, @"^[*•-]\s*([A-Za-z0-9#\+\./\- \t]{2,40})$", RegexOptions.Multiline))
        {
            var s = NormalizeSkill(m.Groups[1].Value.Trim());
            if (s.Length <= 30) skills.Add(s);
        }

        if (skills.Count == 0) return [];

        // Partition for å gruppere skills pent (teknologier først, deretter verktøy)
        var tools = skills.Where(IsKnownTool).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
        var other = skills.Where(s => !IsKnownTool(s)).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();

        // To skills-definisjoner (ofte greit i resume-tooling)
        var defs = new List<object>();
        // Empty groups are left out, so the result has zero, one or two skill groups.
        if (other.Length > 0)
            defs.Add(new Dictionary<string, object?> { ["name"] = "Fagområder", ["keywords"] = other });
        if (tools.Length > 0)
            defs.Add(new Dictionary<string, object?> { ["name"] = "Verktøy", ["keywords"] = tools });

        return [.. defs];
    }

    // ---------------- Helpers ----------------

    private static int FindHeaderIndex(string[] lines, string headerPattern)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            // The pattern is inserted unescaped, so callers must pass a valid regex fragment.
            // Returns -1 when no line matches.
            if (Regex.IsMatch(lines[i], @"^\s*(" + headerPattern + @")\s*$", RegexOptions.IgnoreCase))
                return i;
        }
        return -1;
    }

    private static (int start, int end) SectionRange(string raw, string headerPattern)
    {
        var rules = RulesProvider.Current;

        var lines = raw.Split('\n');
        int headerIdx = -1;

        // Finn linja med eksakt overskriftmatch
        for (int i = 0; i < lines.Length; i++)
        {
            // Only the first matching header is used, unlike FindAllSectionRanges, which collects
            // every one.
            if (Regex.IsMatch(lines[i], @"^\s*(" + headerPattern + @")\s*$", RegexOptions.IgnoreCase))
            {
                headerIdx = i;
                break;
            }
        }
        if (headerIdx < 0) return (-1, -1);

        int start = headerIdx + 1;

        // Slutt på første separatorlinje eller ved NESTE overskrift
        int end = lines.Length;
        for (int i = start; i < lines.Length; i++)
        {
            if (SeparatorLineRx().IsMatch(lines[i]) || rules.HeadingRx.IsMatch(lines[i])) { end = i; break; }
        }
        return (start, end);
    }

    private static string[] CollectBullets(string[] lines, int fromIndex, int max, bool stopAtText = false)
    {
        var list = new List<string>();
        // Non-bullet, non-blank lines are skipped without stopping the scan, unless stopAtText is
        // set by a caller that makes each such line an entry of its own. Blank lines, headings,
        // separators, date-span lines (the next entry) and "Word:" lines stop it, as does reaching
        // max items.
        for (int i = fromIndex; i < lines.Length && list.Count < max; i++)
        {
            var t = lines[i].Trim();
            if (SeparatorLineRx().IsMatch(t)) break;
            if (IsHeading(t)) break;
            if (Regex.IsMatch(t, @"^[-•*]\s+"))
                list.Add(Regex.Replace(t, @"^[-•*]\s+", string.Empty).Trim());
            else if (t.Length == 0 || stopAtText || RulesProvider.Current.DateSpanRx.IsMatch(t) || Regex.IsMatch(t, @"^\w+\s*:$")) break; // stopp på tomme/underoverskrifter/neste oppføring
        }
        return [.. list];
    }

    private static int FindNextHeader(string[] lines, int from)
    {
        var rules = RulesProvider.Current;

        for (int i = from; i < lines.Length; i++)
        {
            // Returns lines.Length when no separator or heading follows, so the result can be used
            // as an exclusive end.
            if (SeparatorLineRx().IsMatch(lines[i]) || rules.HeadingRx.IsMatch(lines[i])) return i;
        }
        return lines.Length;
    }

    // ---------------- Utilities ----------------
    private static Dictionary<string, object?> Dict(params (string, object?)[] kvps)
    {
        // Null values are never stored, so an absent field and a null field look the same to
        // callers.
        var d = new Dictionary<string, object?>(kvps.Length, StringComparer.Ordinal);
        foreach (var (k, v) in kvps)
        {
            if (v is not null) d[k] = v;
        }
        return d;
    }
    private static bool AllNull(params object?[] xs) => xs.All(x => x is null);

    /// <summary>
    /// Returns null for an empty array so Dict() omits the key entirely.
    /// </summary>
    private static object[] NullIfEmpty(object[] arr) => arr.Length == 0 ? null! : arr;

    private static string Normalize(string s)
    {
        // CRLF becomes LF before splitting on '\n'. A lone '\r' is left as it is here.
        s = s.Replace("\r\n", "\n");
        s = Regex.Replace(s, @"\u00A0", " ");
        // Trailing spaces and tabs are removed from every line, so blank-line tests and full-line
        // heading matches are not defeated by padding.
        s = Regex.Replace(s, @"[ \t]+$", string.Empty, RegexOptions.Multiline);
        // Runs of three or more line breaks shrink to a single blank line. This changes indices,
        // which is why everything downstream uses the normalised text.
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }

    private static bool IsEmail(string e) => !string.IsNullOrWhiteSpace(e) && EmailRx().IsMatch(e);

    [GeneratedRegex(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled, "nb-NO")]
    private static partial Regex EmailRx();
    /// <summary>
    /// Takes an optional '+', then a digit and at least 6 more digits, spaces, dashes or
    /// parentheses. Date spans can also match.
    /// </summary>
    [GeneratedRegex(@"\+?\d[\d \-()]{6,}", RegexOptions.Compiled)]
    private static partial Regex PhoneRx();
    [GeneratedRegex(@"https?://\S+|www\.\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled, "nb-NO")]
    private static partial Regex UrlRx();
    /// <summary>
    /// A separator is a line made only of four or more '_' or '-' characters, with optional
    /// surrounding whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*[_\-]{4,}\s*$", RegexOptions.Compiled)]
    private static partial Regex SeparatorLineRx();
    private static bool IsHeading(string line)
    {
        var rules = RulesProvider.Current;

        if (rules.HeadingRx.IsMatch(line)) return true;

        // ALLCAPS-linje (minst 4 bokstaver) → sannsynligst overskrift i CV-er
        var letters = line.Count(char.IsLetter);
        if (letters >= 4)
        {
            var upper = line.Count(c => char.IsLetter(c) && char.ToUpperInvariant(c) == c);
            if (upper >= letters * 0.8 && !line.Contains('.')) return true;
        }
        return false;
    }

    // --- Text & date helpers ---
    private static string CultureTitle(string t)
    {
        // Only 2–3 letter words that are already fully uppercase count as acronyms. "AS" is kept,
        // while "As" becomes "As" through the normal path.
        static bool IsAcronym(string w)
        {
            var len = w.Length;
            if (len >= 2 && len <= 3)
            {
                if (w.All(char.IsLetter))
                    return w.Equals(w.ToUpperInvariant(), StringComparison.Ordinal);
            }
            return false;
        }

        t = t.Trim();
        if (t.Length == 0) return t;

        // Del opp på mellomrom og bindestrek, bevar separatorene
        var parts = Regex.Split(t, @"(\s+|-)"); // behold separatorene i utdata
        for (var i = 0; i < parts.Length; i++)
        {
            var seg = parts[i];
            if (string.IsNullOrWhiteSpace(seg) || seg == "-") // separator
                continue;

            if (IsAcronym(seg)) // f.eks. «AS», «SRO»
            {
                parts[i] = seg.ToUpperInvariant();
                continue;
            }

            // Ord som ikke er bindestrek eller tomrom behandles vanlig
            parts[i] = char.ToUpper(seg[0]) + (seg.Length > 1 ? seg[1..].ToLower() : string.Empty);
        }
        return string.Concat(parts);
    }

    private static string TrimToSentences(string text, int maxSentences, int maxChars)
    {
        // Splits after '.', '!' or '?' followed by whitespace, and drops pieces of one character
        // or less. For example, "A b. C d! E." with maxSentences 2 gives "A b. C d!".
        var sentences = Regex.Split(text, @"(?<=[.!?])\s+")
                             .Where(s => s.Length > 1)
                             .Take(maxSentences);
        var t = string.Join(" ", sentences).Trim();
        // The char cap applies after the sentence cap. A cut text gets "…" appended, so the result
        // can be maxChars + 1 long.
        return t.Length <= maxChars ? t : t[..maxChars].TrimEnd() + "…";
    }

    private static string NormalizeDate(string x)
    {
        var norm = RulesProvider.Current.DateNormalize;

        x = x.Trim();
        // Handles "yyyy-m", "yyyy.m" and "yyyy/m" and pads the month. For example, "2021.5"
        // becomes "2021-05".
        if (Regex.IsMatch(x, @"^\d{4}[-./]\d{1,2}$"))
        {
            var p = Regex.Split(x, @"[-./]");
            return $"{p[0]}-{int.Parse(p[1]):00}";
        }
        if (Regex.IsMatch(x, @"^\d{4}$")) return x; // kun år
        // A day-first date keeps the year and the middle part as the month. For example,
        // "05.03.2021" becomes "2021-03", or just "2021" when the rules disallow months. The day
        // is always dropped.
        if (Regex.IsMatch(x, @"^\d{1,2}[./-]\d{1,2}[./-]\d{4}$"))
        {
            var p = Regex.Split(x, @"[./-]");
            var yearMonth = $"{p[2]}-{int.Parse(p[1]):00}";
            if (!norm.AllowMonth)
            {
                // Kun år
                return p[2];
            }
            return yearMonth;
        }
        // Any other shape is returned trimmed but otherwise as given.
        return x;
    }

    private static string? NormalizeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url;
    }

    private static IEnumerable<string> SplitCommaList(string s)
    {
        // Splits on ',', ';' and '|'. Items of one character are dropped.
        return s.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 1);
    }

    internal static bool ContainsAnyKey(string s, params string[] keys) =>
    keys.Any(k => s.Contains(k, StringComparison.OrdinalIgnoreCase));

    internal static bool IsKnownTool(string s) =>
        Regex.IsMatch(s, @"^(?i)(jira|confluence|power\s*bi|excel|word|office\s*365|microsoft\s*365|azure|git|github|gitlab|sql|python|c#|java|.net|node|react|vue|docker|kubernetes)(?-i)$");

    private static string NormalizeSkill(string s)
    {
        // behold alfabetet som det er, bare vask treg whitespace
        return Regex.Replace(s, @"\s{2,}", " ").Trim();
    }

    private static object? PruneNulls(object? value)
    {
        // 1) scalars
        if (value is null) return null;
        // Strings are trimmed, and blank strings become null so the parent drops the key or
        // element.
        if (value is string s) return string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // 2) arrays (object[])
        if (value is object[] arr)
        {
            var kept = arr.Select(PruneNulls).Where(v => v is not null).ToArray();
            return kept.Length == 0 ? null! : kept; // returner null hvis blank
        }

        // 3) generiske sekvenser (List<object>, osv.)
        if (value is IEnumerable<object> seq && value is not string)
        {
            var list = new List<object>();
            foreach (var it in seq)
            {
                var pruned = PruneNulls(it);
                if (pruned is not null) list.Add(pruned);
            }
            return list.Count > 0 ? list : null!;
        }

        // 4) objekter (Dictionary<string, object?>)
        if (value is Dictionary<string, object?> dict)
        {
            var result = new Dictionary<string, object?>(dict.Count);
            foreach (var kvp in dict)
            {
                var pruned = PruneNulls(kvp.Value);
                if (pruned is not null) result[kvp.Key] = pruned;
            }
            // A dictionary that ends up empty returns null. This lets empty nested objects vanish
            // all the way up to the root.
            return result.Count > 0 ? result : null!;
        }

        // 5) språk-dict (språk → nivå)
        if (value is Dictionary<string, string> dictStr)
        {
            var result = new Dictionary<string, object?>(dictStr.Count);
            foreach (var kvp in dictStr)
            {
                var val = string.IsNullOrWhiteSpace(kvp.Value) ? null : kvp.Value.Trim();
                if (val is not null) result[kvp.Key] = val;
            }
            return result.Count > 0 ? result : null!;
        }

        // 6) default: bruk som det er
        return value;
    }
}
