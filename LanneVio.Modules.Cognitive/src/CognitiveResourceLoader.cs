using System.Text.Json;

namespace LanneVio.Modules.Cognitive;

/// <summary>
/// Loader kognitive ressurser fra JSON-filer.
///
/// Hver fil kan inneholde en JSON-array med strenger. Hvis filen mangler eller
/// er ugyldig, brukes innebygde fallback-verdier.
/// </summary>
public sealed class CognitiveResourceLoader
{
    private static readonly string[] _fallbackSkills =
    [
        ".NET", "C#", "Azure", "Prosjektledelse", "Porteføljestyring", "Gevinstrealisering",
        "Onboarding", "Konvertering", "OKR", "KPI"
    ];

    private readonly string _resourceDirectory;

    public CognitiveResourceLoader(string? resourceDirectory = null)
    {
        // Resolved once, so relative paths do not follow later working-directory changes.
        _resourceDirectory = Path.GetFullPath(resourceDirectory ?? AppContext.BaseDirectory);
    }

    public IReadOnlyList<string> LoadSkills() =>
        LoadStringArray("Skills.json", _fallbackSkills);

    public SynonymService LoadSynonyms()
    {
        try
        {
            return SynonymService.LoadFromFile(GetPath("synonyms.json"));
        }
        catch
        {
            return new SynonymService();
        }
    }

    public string[] LoadVerbs(Language language, string[] fallback) =>
        LoadStringArray(language == Language.Norwegian ? "verbs_no.json" : "verbs_en.json", fallback);

    private string GetPath(string fileName) => Path.Combine(_resourceDirectory, fileName);

    private string[] LoadStringArray(string fileName, string[] fallback)
    {
        try
        {
            // A JSON null literal yields null and is treated as an empty array.
            var values = JsonSerializer.Deserialize<string[]>(File.ReadAllText(GetPath(fileName))) ?? [];
            // Blank entries are dropped before trimming, and duplicates are compared
            // case-insensitively after trimming, so " c# " and "C#" keep only the first.
            var cleaned = values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // An array that is empty or becomes empty after cleaning counts as missing, so the
            // caller always gets its fallback instead of an empty list.
            return cleaned.Length == 0 ? fallback : cleaned;
        }
        catch
        {
            return fallback;
        }
    }
}
