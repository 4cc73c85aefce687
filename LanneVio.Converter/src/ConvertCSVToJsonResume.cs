/*
 * Loads two JSON configuration objects from the application's base directory the first time
 * CvConfig is used, and reads CSV text one record at a time. CsvReader.Read gets one logical
 * record from ReadLogicalCsvLine, which joins physical lines while a quoted field is still open.
 * ParseFields then splits that record into the Fields list. Fields is cleared and refilled on each
 * Read, so callers must copy the values before calling Read again if they need to keep them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LanneVio.Converter
{
    public static class CvConfig
    {
        /// <summary>
        /// Nested map deserialized from JSON, in which the outer key selects a section and each
        /// inner key maps to an array of strings.
        /// </summary>
        public sealed record Aliases(
            Dictionary<string,
            Dictionary<string, string[]>> Sections);

        public sealed record Profile(
            string Network,
            string[] Aliases,
            bool UsePublicUrlFallback = false);

        public sealed record SocialProfiles(Profile[] Profiles);


        /// <summary>
        /// Both properties are set once, in declaration order, when the class is initialized. A
        /// missing file leaves the property null, while malformed JSON makes JsonSerializer throw
        /// during type initialization.
        /// </summary>
        public static Aliases AliasesCfg { get; } = Load<Aliases>("linkedin-aliases.json");
        public static SocialProfiles SocialCfg { get; } = Load<SocialProfiles>("linkedin-social-profiles.json");

        /// <summary>
        /// Reads a configuration file shipped beside the application; null when the file is missing.
        /// </summary>
        private static T Load<T>(string fileName) where T : class
        {
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            // Deserialize runs with default options, so JSON property names must match the record
            // parameter names case-sensitively.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
        }
    }

    sealed class CsvReader : IDisposable
    {
        readonly TextReader _reader;
        string _line;               // logical line
        public List<string> Fields { get; }

        public CsvReader(TextReader reader)
        {
            _reader = reader;
            Fields = new List<string>();
        }

        public bool Read()
        {
            Fields.Clear();
            // A null return means the input is exhausted, so Read reports false and Fields stays
            // empty.
            _line = ReadLogicalCsvLine(_reader);
            if (_line == null)
                return false;
            ParseFields(_line, Fields);
            return true;
        }

        public void Dispose() => _reader.Dispose();

        // Reads one CSV record, joining physical lines that are inside quotes

        static string ReadLogicalCsvLine(TextReader reader)
        {
            var sb = new System.Text.StringBuilder();
            string physical;
            bool quotesOpen = false;

            while ((physical = reader.ReadLine()) != null)
            {
                // ReadLine strips line terminators, so a '\n' is put back between joined lines and
                // a quoted field spanning lines keeps its break.
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append(physical);

                // count quotes in this physical line
                int quotesThis = 0;
                foreach (char ch in physical)
                    if (ch == '"') quotesThis++;

                // toggle quote state if quotes are odd
                quotesOpen ^= (quotesThis % 2) != 0;
                if (!quotesOpen) // balanced → end of record
                    break;
            }

            // Null comes back only when no line was read at all. If input ends while a quote is
            // still open, the accumulated text is returned as the final record.
            return (sb.Length == 0 && physical == null) ? null : sb.ToString();
        }

        // Needed because a simple Split(',') breaks on commas inside quotes

        static void ParseFields(string line, List<string> dest)
        {
            var cur = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (inQuotes)
                {
                    if (c == '"')                    // closing quote or escaped ""
                    {
                        // For example, the field "say ""hi""" parses to: say "hi".
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {   // escaped quote ""
                            cur.Append('"');
                            i++;                     // skip the second "
                        }
                        else
                        {
                            inQuotes = false;        // closing quote
                        }
                    }
                    else
                    {
                        cur.Append(c);
                    }
                }
                else      // not inside quotes
                {
                    // Commas count as delimiters only outside quotes, so a trailing comma yields a
                    // final empty field.
                    if (c == ',')                    // field delimiter
                    {
                        dest.Add(cur.ToString());
                        cur.Clear();
                    }
                    else if (c == '"')               // opening quote
                    {
                        // A quote in the middle of unquoted text also starts quoting, so a"b,c"d
                        // becomes the single field ab,cd.
                        inQuotes = true;
                    }
                    else
                    {
                        cur.Append(c);
                    }
                }
            }

            // The last field is always added, so an empty line still produces one empty field.
            dest.Add(cur.ToString());
        }
   
    }
}
