/*
 * Reads a JSON file into a map of section names to heading aliases, then turns each alias into a
 * multiline, case-insensitive regex that matches a line holding only that alias, optionally
 * followed by a colon.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanneVio.Modules.Matcher.Core;

public sealed class JobParseConfig
{
    // section name -> heading aliases
    public Dictionary<string, string[]> Sections { get; init; } = new();
}

public static class JobParseConfigLoader
{
    public static JobParseConfig Load(string path)
    {
        var json = File.ReadAllText(path);
        // A JSON null yields an empty config rather than null.
        return JsonSerializer.Deserialize<JobParseConfig>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? new JobParseConfig();
    }

    // Build regexes: (?im)^\s*<alias>\s*:?\s*$
    public static Dictionary<string, Regex[]> Compile(JobParseConfig cfg)
        => cfg.Sections.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(h =>
                new Regex($@"(?im)^\s*{Regex.Escape(h)}\s*:?\s*$")
            ).ToArray()
        );
}
