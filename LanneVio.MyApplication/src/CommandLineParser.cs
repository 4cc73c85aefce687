/*
 * Scans the arguments once, left to right, and reports a help request, any unknown dash-prefixed
 * option and whether a language was given, writing that language straight into the passed config's
 * settings.
 */
namespace LanneVio.MyApplication;

public class CommandLineParser
{
    /// <summary>
    /// Parses command-line arguments and returns a tuple indicating:
    /// - Whether culture/language was set via command-line
    /// - Whether help was requested
    /// - Whether any unrecognized arguments are present
    /// </summary>
    public static (bool cultureSetViaCommandLine, bool helpRequested, bool hasUnknownArguments) Parse(string[] args, AppConfig config)
    {
        bool cultureSetViaCommandLine = false;
        bool helpRequested = false;
        bool hasUnknownArguments = false;

        for (int i = 0; i < args.Length; i++)
        {
            // Invariant lowercasing makes matching case-insensitive, so --HELP and --Help also
            // count.
            switch (args[i].ToLowerInvariant())
            {
                case "--help":
                case "--?":
                    helpRequested = true;
                    break;

                case "--language":
                    // The pre-increment takes the next argument as the value and makes the loop
                    // skip it, so {"--language","nb"} sets Language to "nb". When --language comes
                    // last or Settings is null, nothing is set and the flag stays false.
                    if (i + 1 < args.Length && config.Settings != null)
                    {
                        config.Settings.Language = args[++i];
                        cultureSetViaCommandLine = true;
                    }
                    break;

                default:
                    // Only dash-prefixed tokens count as unknown. A bare word is ignored.
                    if (args[i].StartsWith('-'))
                    {
                        hasUnknownArguments = true;
                    }
                    break;
            }
        }

        return (cultureSetViaCommandLine, helpRequested, hasUnknownArguments);
    }
}
