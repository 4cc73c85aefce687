/*
 * Turns Europass CV XML into a compact JSON resume string in two steps. TryDeserializeEuropass
 * size-checks and parses the XML into an EuropassCv, reporting failures through an out message
 * instead of throwing. EuropassToJsonResume then maps the identification, work, education,
 * language and skill sections into anonymous objects and serializes them. Shared helpers normalize
 * dates, drop entries whose fields are all blank, and pick a fluency label from a foreign
 * language's level codes. Callers run the parser first and pass its non-null result to the
 * converter.
 */
using LanneVio.Models.europasscv;
using LanneVio.Shared;
using LanneVio.SharedResources;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace LanneVio.Converter;

public partial class EuropassConverter
{
    /// <summary>
    /// Upper bound in characters, used both for the quick length check before parsing and as the
    /// reader's MaxCharactersInDocument.
    /// </summary>
    private const int _maxEuropassXmlChars = 5000000;

    public static bool TryDeserializeEuropass(string xml, out EuropassCv doc, out string error)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                doc = null;
                error = Resource1.Europass_Error_EmptyXml;
                return false;
            }
            if (xml.Length > _maxEuropassXmlChars)
            {
                doc = null;
                error = Resource1.Europass_Error_TooLarge;
                return false;
            }
            // The second argument sets the default XML namespace used when matching elements to
            // the EuropassCv model.
            var serializer = new XmlSerializer(typeof(EuropassCv), "http://europass.cedefop.europa.eu/Europass");
            // DTDs are rejected outright, no resolver is used for external resources, and entity
            // expansion is capped at 1024 characters, so only the given string is read.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024L,
                MaxCharactersInDocument = _maxEuropassXmlChars,
            };
            using var sr = new StringReader(xml);
            using var reader = XmlReader.Create(sr, settings);
            // The result is cast with as; if it comes back null, the method returns false with an
            // empty error string.
            doc = serializer.Deserialize(reader) as EuropassCv;
            error = string.Empty;
            return doc is not null;
        }
        catch (Exception ex)
        {
            // Any parse failure or exceeded reader limit lands here: its message becomes the error
            // and doc is null.
            doc = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Convierte el CV de Europass (cargado desde un archivo con <see cref="TryDeserializeEuropass"/>) en un JSON de CV Resume original (modelo propio).
    /// </summary>
    public static string EuropassToJsonResume(EuropassCv cv)
    {
        // ---- Basics
        var first = cv.Identification?.PersonName?.FirstName ?? string.Empty;
        // cv itself is dereferenced without a null check, so callers must pass a non-null object;
        // every nested section may be null and falls back to an empty value.
        var last = cv.Identification?.PersonName?.Surname ?? string.Empty;
        // Blank name parts are skipped so no stray space appears: first "Ana" with an empty
        // surname gives "Ana", and both empty give "".
        var fullName = string.Join(" ", new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var email = cv.Identification?.ContactInfo?.Email?.Contact ?? string.Empty;
        var phone = cv.Identification?.ContactInfo?.Telephone?.Contact ?? string.Empty;
        var website = cv.Identification?.ContactInfo?.WebSite?.Contact ?? string.Empty;

        var address = cv.Identification?.ContactInfo?.Address?.Contact ?? string.Empty;

        // ---- Work items
        var works = (cv.WorkExperienceList?.Items ?? new List<WorkExperience>())
            .Select(w => new
            {
                name = w.Employer?.Name,
                position = w.JobTitle,
                startDate = NormalizeDateOrNull(w.Period?.From),
                endDate = NormalizeDateOrNull(w.Period?.To),
                summary = w.MainActivities,
            })
            .Where(x => !IsAllBlank(x.name, x.position, x.startDate, x.endDate, x.summary))
            .ToArray();

        // ---- Education items
        var educations = (cv.EducationList?.Items ?? new List<Education>())
            .Select(e => new
            {
                institution = e.Organisation?.Name,
                area = e.Field,
                studyType = e.Title,
                startDate = NormalizeDateOrNull(e.Period?.From),
                endDate = NormalizeDateOrNull(e.Period?.To),
            })
            .Where(x => !IsAllBlank(x.institution, x.area, x.studyType, x.startDate, x.endDate))
            .ToArray();

        // ---- Languages items
        var languagesList = new List<object>();
        // The mother tongue goes first, labelled "native", and only when its description is
        // non-blank; foreign entries are added whatever their description.
        if (!string.IsNullOrWhiteSpace(cv.Skills?.LanguageList?.MotherTongue?.Description))
        {
            languagesList.Add(new
            {
                language = cv.Skills.LanguageList.MotherTongue.Description,
                fluency = "native"
            });
        }
        if (cv.Skills?.LanguageList?.ForeignLanguage is { Count: > 0 } others)
        {
            languagesList.AddRange(others.Select(l => new
            {
                language = l.Description,
                fluency = GuessFluency(l)
            }));
        }
        var languages = languagesList.ToArray();

        // ---- Skills (breve resumen)
        var skillsObj = cv.Skills == null ? null : new
        {
            name = "General",
            keywords = SplitKeywords(string.Join("; ",
                        new[]
                        {
                        cv.Skills.Communication?.Description,
                        cv.Skills.Organisation?.Description,
                        cv.Skills.JobRelated?.Description
                        }.Where(s => !string.IsNullOrWhiteSpace(s))))
        };

        // Splits the joined skill text on semicolons, commas and newlines, trims each part, drops
        // empties and removes case-insensitive duplicates keeping the first spelling; "Teamwork,
        // Excel" joined with "teamwork" gives ["Teamwork", "Excel"].
        string[] SplitKeywords(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return Array.Empty<string>();
            return s.Split(_separator, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
        }

        // ---- Armar objeto final sin clase intermedia
        var payload = new
        {
            basics = new
            {
                name = fullName,
                email = string.IsNullOrWhiteSpace(email) ? null : email,
                phone = string.IsNullOrWhiteSpace(phone) ? null : phone,
                website = string.IsNullOrWhiteSpace(website) ? null : website,
                location = string.IsNullOrWhiteSpace(address) ? null : new { address = address },
                label = cv.Headline?.Description
            },
            work = works,
            education = educations,
            languages = languages,
            skills = skillsObj == null || skillsObj.keywords.Length == 0 ? Array.Empty<object>() : new object[] { skillsObj }
        };

        // Blank contact fields have become null and a skills object without keywords an empty
        // array; the shared compact options then decide the output format.
        return JsonSerializer.Serialize(payload, JsonOptionsFactory.Compact);
    }

    // ---------- helpers ----------

    internal static string? NormalizeDateOrNull(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Only year, year-month or full-date shapes pass through unchanged: "2019-03" stays, while
        // "03/2019" or blank input becomes null, so work and education dates are either that shape
        // or null.
        if (IsoDateRegex().IsMatch(s)) return s; // "YYYY", "YYYY-MM", "YYYY-MM-DD"
        return null;
    }

    /// <summary>
    /// With no arguments All returns true, so an empty call counts as blank.
    /// </summary>
    internal static bool IsAllBlank(params string?[] values)
             => values.All(string.IsNullOrWhiteSpace);

    internal static string GuessFluency(ForeignLanguage language)
    {
        var levels = new[] { language.Listening, language.Reading, language.SpokenInteraction, language.SpokenProduction, language.Writing }
                      .Where(v => !string.IsNullOrWhiteSpace(v))
                      .Select(v => v.Trim().ToUpperInvariant())
                      .ToArray();
        var order = new[] { "C2", "C1", "B2", "B1", "A2", "A1" };
        // Each level is ranked by its position in order, lower meaning stronger; for B1 and C1 the
        // indexes are 3 and 1, so "C1" is picked. No filled levels leaves best null and yields
        // "unknown".
        var best = levels.OrderBy(v => Array.IndexOf(order, v)).FirstOrDefault();
        return best ?? "unknown";
    }

    // Detecta YYYY, YYYY-MM, YYYY-MM-DD
    [GeneratedRegex("^\\d{4}(-\\d{2}(-\\d{2})?)?$")]
    private static partial Regex IsoDateRegex();

    /// <summary>
    /// Separators used by the keyword splitter inside EuropassToJsonResume.
    /// </summary>
    private static readonly char[] _separator = [';', ',', '\n'];
}
