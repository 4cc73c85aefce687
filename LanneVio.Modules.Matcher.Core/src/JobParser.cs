using System.Text;

namespace LanneVio.Modules.Matcher.Core;

/// <summary>
/// Splits a job posting into its sections by the heading lines of <see cref="JobParseConfig"/>.
/// </summary>
public static class JobParser
{
    /// <summary>
    /// The lines under a heading, up to the next known heading, go to the <see cref="JobPosting"/>
    /// property named by that heading's section key; text before the first heading is not kept.
    /// </summary>
    public static JobPosting Parse(string text, JobParseConfig config)
    {
        var headings = JobParseConfigLoader.Compile(config);
        var sections = new Dictionary<string, StringBuilder>();
        string? current = null;
        foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var heading = headings.FirstOrDefault(section => section.Value.Any(regex => regex.IsMatch(line))).Key;
            if (heading is not null)
            {
                current = heading;
                if (!sections.ContainsKey(heading))
                {
                    sections[heading] = new StringBuilder();
                }

                continue;
            }

            if (current is not null)
            {
                sections[current].Append(line).Append('\n');
            }
        }

        var posting = new JobPosting();
        foreach (var section in sections)
        {
            var body = section.Value.ToString().Trim();
            typeof(JobPosting).GetProperty(section.Key)?.SetValue(posting, body.Length == 0 ? null : body);
        }

        return posting;
    }
}
