/*
 * Converts a LinkedIn data-export ZIP into a JSON Resume string in two stages. ReadFromZip unpacks
 * the archive into a fresh temporary directory, checking file count, total size and entry paths as
 * it goes. It then finds each section's CSV by file name and fills model objects by matching
 * normalized header text to normalized property names, converting every cell to its property's
 * type. WriteJsonResume reads those objects back through reflection, using alias lists from
 * CvConfig.AliasesCfg (via GetCfg) or fixed alias lists (via GetString). It parses dates leniently
 * and writes them as yyyy-MM-dd strings. CvConfig's alias and social settings are shared static
 * state read on every build call, and a null AliasesCfg makes every GetCfg lookup return null.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using LanneVio.Models.linkedincv;
using LanneVio.Shared;
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace LanneVio.Converter
{
    public static partial class LinkedinCVConverter
    {
        // ------------------------
        // Les CV fra LinkedIn-ZIP
        // ------------------------
        private const int _maxZipFiles = 2000;
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes. ExtractZipSafely compares the running sum of
        /// declared uncompressed entry sizes against this limit, and counts file entries against
        /// _maxZipFiles.
        /// </summary>
        private const long _maxZipTotalBytes = 100L * 1024 * 1024; // 100MB
        /// <summary>
        /// Blank or missing paths throw FileNotFoundException before anything is created. Each
        /// section is looked up on its own, so a missing CSV gives null for Profile and
        /// ProfileSummary and an empty list for every other section, never an exception.
        /// </summary>
        public static Cv ReadFromZip(string zipPath)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                throw new FileNotFoundException(Localizer.Get("LinkedIn_ZipNotFound"), zipPath);
            }

            // Each call gets its own GUID-named directory, so concurrent conversions never share
            // or overwrite each other's extracted files.
            var tempDir = CreateTempDirectory();
            try
            {
                ExtractZipSafely(zipPath, tempDir);

                // The index is built once and searched recursively, so CSVs inside subfolders of
                // the export are found too. FindCsv picks the first match in this enumeration
                // order.
                var csvIndex = Directory.EnumerateFiles(tempDir, "*.csv", SearchOption.AllDirectories).ToList();
                return new Cv
                {
                    Profile = LoadSingle<Profile>(csvIndex, "Profile"),
                    ProfileSummary = LoadSingle<ProfileSummary>(csvIndex, "Profile Summary"),
                    Positions = LoadMany<Position>(csvIndex, "Positions"),
                    Projects = LoadMany<Project>(csvIndex, "Projects"),
                    Education = LoadMany<Education>(csvIndex, "Education"),
                    Courses = LoadMany<Course>(csvIndex, "Courses"),
                    Certifications = LoadMany<Certification>(csvIndex, "Certifications"),
                    Skills = LoadMany<Skill>(csvIndex, "Skills"),
                    Languages = LoadMany<Language>(csvIndex, "Languages"),
                    Volunteering = LoadMany<Volunteering>(csvIndex, "Volunteering"),
                };
            }
            finally
            {
                // Runs even when extraction throws on a limit or path check, so partly extracted
                // files are removed. Delete errors are swallowed so they cannot hide the original
                // exception or the result.
                TryDeleteDirectory(tempDir);
            }
        }

        // ------------------------
        // Skriv (sub) JSON Resume
        // ------------------------
        private const string _sectionBasics = "Basics";
        /// <summary>
        /// These constants are keys into AliasesCfg.Sections. The Skills, Languages and Projects
        /// builders pass their section names as literals instead.
        /// </summary>
        private const string _sectionWork = "Work";

        /// <summary>
        /// Every section is built first, then empty lists are replaced by null, so an export with
        /// no positions yields work = null rather than []. basics can itself be null when
        /// BuildBasics finds no name, label or summary.
        /// </summary>
        public static string WriteJsonResume(Cv cv)
        {
            ArgumentNullException.ThrowIfNull(cv);

            var basics = BuildBasics(cv);
            var work = BuildWork(cv);
            var projects = BuildProjects(cv);
            var volunteer = BuildVolunteer(cv);
            var education = BuildEducation(cv);
            var certificates = BuildCertificates(cv);
            var skills = BuildSkills(cv);
            var languages = BuildLanguages(cv);

            // System.Text.Json writes anonymous-type properties in declaration order, so this
            // order is the key order in the output.
            var payload = new
            {
                basics,
                work = work.Count > 0 ? work : null,
                volunteer = volunteer.Count > 0 ? volunteer : null,
                education = education.Count > 0 ? education : null,
                certificates = certificates.Count > 0 ? certificates : null,
                skills = skills.Count > 0 ? skills : null,
                languages = languages.Count > 0 ? languages : null,
                projects = projects.Count > 0 ? projects : null,
            };

            return JsonSerializer.Serialize(payload, JsonOptionsFactory.Compact);
        }

        // ------------------------
        // HJELP: string-lesning
        // ------------------------
        private static string? GetFromAliases(object source, IEnumerable<string> aliases)
        {
            // Aliases are tried in the given order, and Select/FirstOrDefault stop at the first
            // hit. With aliases ["Headline", "Title"], an empty Headline and a Title of "Dev", the
            // result is "Dev". When no alias yields text, or the list is empty, the result is
            // null.
            return aliases.Select(a => GetString(source, a))
                          .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }

        // ------------------------
        // Config helpers
        // ------------------------
        public static string? GetCfg(string section, string key, object source)
        {
            // Each missing level of configuration (the whole config, the section, or the key)
            // returns null instead of throwing. Callers therefore treat "not configured" the same
            // as "no value in the data".
            if (CvConfig.AliasesCfg == null)
            {
                return null;
            }

            if (!CvConfig.AliasesCfg.Sections.TryGetValue(section, out var sectionMap))
            {
                return null;
            }

            // A section may be present but mapped to null in the loaded config, so the null check
            // comes before the key lookup.
            if (sectionMap == null || !sectionMap.TryGetValue(key, out var aliases))
            {
                return null;
            }

            return GetFromAliases(source, aliases);
        }

        /// <summary>
        /// cv.Profile and cv.ProfileSummary may be null when their CSVs were absent. GetString
        /// returns null for a null object, so every field then comes back null instead of failing.
        /// </summary>
        private static BasicsDto? BuildBasics(Cv cv)
        {
            var prof = cv.Profile;
            var profileSummary = cv.ProfileSummary;

            var firstName = GetCfg(_sectionBasics, "FirstName", prof);
            var lastName = GetCfg(_sectionBasics, "LastName", prof);
            // For first "Ada" and a blank last name this gives "Ada". When both are blank it gives
            // null, which later counts toward dropping basics.
            var fullName = JoinNonEmpty(" ", firstName, lastName);

            var headline = GetCfg(_sectionBasics, "Label", prof);
            var email = GetCfg(_sectionBasics, "Email", prof);
            var phone = GetCfg(_sectionBasics, "Phone", prof);
            var publicUrl = GetCfg(_sectionBasics, "Url", prof);
            var pictureUrl = GetCfg(_sectionBasics, "Image", prof);

            var city = GetCfg(_sectionBasics, "City", prof);
            var region = GetCfg(_sectionBasics, "Region", prof);
            var country = GetCfg(_sectionBasics, "CountryCode", prof);
            var postal = GetCfg(_sectionBasics, "PostalCode", prof);
            var address = GetCfg(_sectionBasics, "Address", prof);

            // Summary kan ligge i ProfileSummary eller Profile avhengig av LinkedIn snapshot
            string summary;
            // The summary is looked up in ProfileSummary first and in Profile only when that gives
            // nothing. With no alias config the summary stays empty, and NullIfEmpty turns it into
            // null.
            if (CvConfig.AliasesCfg == null) {
                summary = string.Empty;
            } else {
                summary = GetCfg(_sectionBasics, "Summary", profileSummary)
                          ?? GetCfg(_sectionBasics, "Summary", prof)
                          ?? string.Empty;
            }

            // publicUrl is passed along so networks configured with UsePublicUrlFallback can reuse
            // it. The list returned may be empty but is never null.
            var profiles = BuildSocialProfiles(prof, publicUrl);

            // Every string goes through NullIfEmpty, so whitespace-only values become null. The
            // LocationDto is always created, even when all five of its fields are null.
            var dto = new BasicsDto(
                name: NullIfEmpty(fullName),
                label: NullIfEmpty(headline),
                image: NullIfEmpty(pictureUrl),
                email: NullIfEmpty(email),
                phone: NullIfEmpty(phone),
                url: NullIfEmpty(publicUrl),
                summary: NullIfEmpty(summary),
                location: new LocationDto(
                    address: NullIfEmpty(address),
                    postalCode: NullIfEmpty(postal),
                    city: NullIfEmpty(city),
                    countryCode: NullIfEmpty(country),
                    region: NullIfEmpty(region)
                ),
                profiles: profiles
            );

            // Basics utelates hvis navn, tittel og sammendrag alle mangler
            if (dto.name == null && dto.label == null && dto.summary == null)
            {
                // Basics is dropped only when all three identifying fields are missing. Contact or
                // location data alone does not keep it.
                return null;
            }

            return dto;
        }

        /// <summary>
        /// Configured networks are visited in config order, and each produces at most one entry. A
        /// network's own aliases on the profile win over the public-URL fallback, so several
        /// fallback-enabled networks can all end up with the same public URL. username is always
        /// null, and with no SocialCfg the list is empty.
        /// </summary>
        private static List<ProfileDto> BuildSocialProfiles(Profile? prof, string? publicUrl)
        {
            // Ingen "Profiles" i CV-CSV fra LinkedIn; vi forsøker å utlede kjente nettsteder fra config/URLer.
            var list = new List<ProfileDto>();

            if (CvConfig.SocialCfg != null)
            {
                foreach (var def in CvConfig.SocialCfg.Profiles ?? Enumerable.Empty<CvConfig.Profile>())
                {
                    // 1) Prøv direkte felt
                    var url = prof != null ? GetFromAliases(prof, def.Aliases) : null;

                    // 2) Evt. fallback til generelt public URL
                    if (string.IsNullOrWhiteSpace(url) && def.UsePublicUrlFallback)
                    {
                        url = publicUrl;
                    }

                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        list.Add(new ProfileDto(network: def.Network, username: null, url: url));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// One entry is added per position even when every field is blank, so the work count
        /// matches the Positions row count. Dates are parsed and re-formatted, so "Jan 2020"
        /// becomes "2020-01-01". An unparseable date becomes null instead of passing the raw text
        /// through.
        /// </summary>
        private static List<object> BuildWork(Cv cv)
        {
            var list = new List<object>();
            foreach (var pos in cv.Positions ?? Enumerable.Empty<Position>())
            {
                var company = GetCfg(_sectionWork, "Company", pos);
                var position = GetCfg(_sectionWork, "Position", pos);
                var website = GetCfg(_sectionWork, "Website", pos);
                var summary = GetCfg(_sectionWork, "Summary", pos);
                var location = GetCfg(_sectionWork, "Location", pos);
                var start = ParseDateFlexible(GetCfg(_sectionWork, "Start", pos));
                var end = ParseDateFlexible(GetCfg(_sectionWork, "End", pos));

                list.Add(new
                {
                    name = NullIfEmpty(company),
                    position = NullIfEmpty(position),
                    website = NullIfEmpty(website),
                    startDate = FormatDateForJsonResume(start),
                    endDate = FormatDateForJsonResume(end),
                    summary = NullIfEmpty(summary),
                    location = NullIfEmpty(location),
                    highlights = (string[]?)null
                });
            }

            return list;
        }
        /// <summary>
        /// Unlike work, this section uses fixed alias lists through GetString rather than the
        /// config. Each alias is normalized before matching, so "Company Name" finds a CompanyName
        /// property.
        /// </summary>
        private static List<object> BuildVolunteer(Cv cv)
        {
            var list = new List<object>();
            // Vanlig kolonneformat i LinkedIn_Volunteering.csv:
            // "Company Name","Role","Description","Started On","Finished On"
            foreach (var v in cv.Volunteering ?? Enumerable.Empty<Volunteering>())
            {
                var org = GetString(v, "Company Name", "Organization", "Org");
                var role = GetString(v, "Role", "Position", "Title");
                var summary = GetString(v, "Description", "Summary");
                var start = ParseDateFlexible(GetString(v, "Started On", "Start Date", "StartDate"));
                var end = ParseDateFlexible(GetString(v, "Finished On", "End Date", "EndDate"));

                list.Add(new
                {
                    organization = NullIfEmpty(org),
                    position = NullIfEmpty(role),
                    startDate = FormatDateForJsonResume(start),
                    endDate = FormatDateForJsonResume(end),
                    summary = NullIfEmpty(summary),
                    highlights = (string[]?)null
                });
            }

            return list;
        }

        /// <summary>
        /// Normalization ignores case and spacing, so "Field Of Study" here matches the same
        /// property as "Field of Study" or FieldOfStudy. The aliases are tried left to right, and
        /// the first non-blank value wins.
        /// </summary>
        private static List<object> BuildEducation(Cv cv)
        {
            var list = new List<object>();
            // LinkedIn_Education.csv inkluderer ofte:
            // "School Name","Start Date","End Date","Notes","Field of Study","Degree" (varierer)
            foreach (var e in cv.Education ?? Enumerable.Empty<Education>())
            {
                var institution = GetString(e, "School Name", "Institution", "University", "School");
                var area = GetString(e, "Field Of Study", "FieldOfStudy", "Area");
                var studyType = GetString(e, "Degree", "StudyType", "Degree Name");
                var grade = GetString(e, "Grade", "Score");
                var start = ParseDateFlexible(GetString(e, "Started On", "Start Date", "StartDate"));
                var end = ParseDateFlexible(GetString(e, "Finished On", "End Date", "EndDate"));
                var summary = GetString(e, "Notes", "Description", "Summary", "Activities");

                list.Add(new
                {
                    institution = NullIfEmpty(institution),
                    area = NullIfEmpty(area),
                    studyType = NullIfEmpty(studyType),
                    startDate = FormatDateForJsonResume(start),
                    endDate = FormatDateForJsonResume(end),
                    grade = NullIfEmpty(grade),
                    courses = (string[]?)null,
                    summary = NullIfEmpty(summary)
                });
            }

            return list;
        }

        /// <summary>
        /// The date falls back from "Issue Date" to "Date" to "Started On". "Finished On" is never
        /// read, so a certification carries only one date.
        /// </summary>
        private static List<object> BuildCertificates(Cv cv)
        {
            var list = new List<object>();
            // LinkedIn_Certifications.csv:
            // "Name","Authority","Started On","Finished On"
            foreach (var c in cv.Certifications ?? Enumerable.Empty<Certification>())
            {
                var name = GetString(c, "Name", "Certification Name", "Title");
                var issuer = GetString(c, "Authority", "Issuer", "Company");
                var url = GetString(c, "URL", "Certificate URL", "Url");
                var date = ParseDateFlexible(GetString(c, "Issue Date", "Date", "Started On"));

                list.Add(new
                {
                    name = NullIfEmpty(name),
                    date = FormatDateForJsonResume(date),
                    issuer = NullIfEmpty(issuer),
                    url = NullIfEmpty(url)
                });
            }

            return list;
        }

        /// <summary>
        /// Skills with no resolvable name are skipped rather than written as empty entries. level
        /// and keywords are always null.
        /// </summary>
        private static List<object> BuildSkills(Cv cv)
        {
            var list = new List<object>();

            foreach (var s in cv.Skills ?? Enumerable.Empty<Skill>())
            {
                var name = GetCfg("Skills", "Name", s);

                if (!string.IsNullOrWhiteSpace(name))
                {
                    list.Add(new
                    {
                        name = name,
                        level = (string?)null,
                        keywords = (string[]?)null
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// A language without a name is skipped, but a language without a fluency is kept with
        /// fluency = null.
        /// </summary>
        private static List<object> BuildLanguages(Cv cv)
        {
            var list = new List<object>();
            // LinkedIn_Languages.csv:
            // "Name","Proficiency" (språk og nivå)
            foreach (var l in cv.Languages ?? Enumerable.Empty<Language>())
            {
                var name = GetCfg("Languages", "Name", l);
                var level = GetCfg("Languages", "Fluency", l);

                if (!string.IsNullOrWhiteSpace(name))
                {
                    list.Add(new
                    {
                        language = name,
                        fluency = NullIfEmpty(level)
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Each project keeps its parsed start date as a sort key that is not serialized. Projects
        /// are ordered newest start first, and those with no parseable start sort last through
        /// DateTime.MinValue. Starts of 2021, 2019 and none come out in that order, and equal
        /// starts are ordered by name descending.
        /// </summary>
        private static List<object> BuildProjects(Cv cv)
        {
            const string section = "Projects";

            return (cv.Projects ?? Enumerable.Empty<Project>())
                .Select(p =>
                {
                    var name = GetCfg(section, "Name", p);
                    var desc = GetCfg(section, "Description", p);
                    var url = GetCfg(section, "Url", p);

                    var start = ParseDateFlexible(GetCfg(section, "Start", p));
                    var end = ParseDateFlexible(GetCfg(section, "End", p));

                    var obj = new
                    {
                        name = NullIfEmpty(name),
                        description = NullIfEmpty(desc),
                        url = NullIfEmpty(url),
                        startDate = FormatDateForJsonResume(start),
                        endDate = FormatDateForJsonResume(end),
                        highlights = (string[]?)null,
                        keywords = (string[]?)null,
                        roles = (string[]?)null
                    };

                    return new { sortKey = start, obj };
                })
                .OrderByDescending(x => x.sortKey ?? DateTime.MinValue)
                .ThenByDescending(x => x.obj.name)
                .Select(x => (object)x.obj)
                .ToList();
        }

        // ------------------------
        // Generisk CSV-lesning
        // ------------------------

        private static T? LoadSingle<T>(List<string> csvIndex, string logicalName) where T : class, new()
        {
            // Only the first data row is used. A file holding only a header, or an empty file,
            // gives null, just as a missing file does.
            var file = FindCsv(csvIndex, logicalName);
            if (file == null)
            {
                return null;
            }

            return ParseCsv<T>(file).FirstOrDefault();
        }

        private static List<T> LoadMany<T>(List<string> csvIndex, string logicalName) where T : class, new()
        {
            var file = FindCsv(csvIndex, logicalName);
            return file != null ? ParseCsv<T>(file) : new List<T>();
        }

        /// <summary>
        /// Candidate names cover the spaced, underscored and joined forms, so "Profile Summary"
        /// tries "Profile Summary.csv", "Profile_Summary.csv" and "ProfileSummary.csv", ignoring
        /// case. An exact match on any of them wins before the looser substring search runs.
        /// </summary>
        private static string? FindCsv(List<string> csvIndex, string logicalName)
        {
            // Matcher enten eksakt fil (Profile.csv) eller fil med ekstra ord i navnet (LinkedIn_Profile.csv)
            var candidates = new[]
            {
                logicalName + ".csv", // Profile.csv
                logicalName.Replace(" ", "_") + ".csv", // Profile_Summary.csv
                logicalName.Replace(" ", "") + ".csv", // ProfileSummary.csv
            };

            // Eksakt først
            var exact = csvIndex.FirstOrDefault(p => candidates.Any(c => string.Equals(Path.GetFileName(p), c, StringComparison.OrdinalIgnoreCase)));
            if (exact != null)
            {
                return exact;
            }

            // Deretter "inneholder"
            return csvIndex.FirstOrDefault(p => Path.GetFileName(p).Contains(logicalName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first record is taken as the header, and every later record becomes one T, even when
        /// all its cells are blank. Columns whose normalized header matches no writable property
        /// are skipped. For example, "Started On" normalizes to "startedon" and fills a StartedOn
        /// property.
        /// </summary>
        private static List<T> ParseCsv<T>(string path) where T : class, new()
        {
            var result = new List<T>();

            using var fs = File.OpenRead(path);
            // DetectEncoding only peeks and restores the stream position. The BOM is still at the
            // start when StreamReader reads it, so StreamReader can skip it. Files without a BOM
            // are read as UTF-8.
            using var sr = new StreamReader(fs, DetectEncoding(fs) ?? new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);

            // Each Read call advances to the next record and exposes its cells through Fields. A
            // false result means there are no more records.
            var reader = new CsvReader(sr);

            // Les header
            if (!reader.Read())
            {
                return result;
            }

            // Header cells are normalized once here, so that per-row lookups in propMap are plain
            // dictionary hits.
            var header = reader.Fields.ToArray().Select(Normalize).ToArray();

            // Map normaliserte properties
            var propMap = BuildPropertyMap(typeof(T), header);

            // Les rader
            while (reader.Read())
            {
                var obj = new T();
                var values = reader.Fields;

                // Cells beyond the header width are ignored, and a short row leaves its remaining
                // properties at the defaults set by new T().
                for (int i = 0; i < values.Count && i < header.Length; i++)
                {
                    if (!propMap.TryGetValue(header[i], out var prop) || prop == null)
                    {
                        continue;
                    }

                    // Cells are trimmed before conversion. A null cell becomes empty text, which
                    // ConvertTo maps to the property type's default.
                    var raw = values[i]?.Trim() ?? string.Empty;
                    var val = ConvertTo(raw, prop.PropertyType);
                    prop.SetValue(obj, val);
                }

                result.Add(obj);
            }

            return result;
        }

        /// <summary>
        /// Only public, writable instance properties take part. Two properties whose names
        /// normalize to the same key make ToDictionary throw an ArgumentException. Headers that
        /// match nothing are left out of the map, and duplicate headers map to the same property,
        /// so the later column's value wins in each row.
        /// </summary>
        private static Dictionary<string, PropertyInfo?> BuildPropertyMap(Type t, string[] normalizedHeader)
        {
            var map = new Dictionary<string, PropertyInfo?>(StringComparer.OrdinalIgnoreCase);

            // Normaliser egenskapsnavn (PascalCase -> lowercase uten mellomrom osv.)
            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanWrite)
                         .ToArray();

            var normalizedProps = props.ToDictionary(p => Normalize(p.Name), p => p, StringComparer.OrdinalIgnoreCase);

            foreach (var h in normalizedHeader)
            {
                if (normalizedProps.TryGetValue(h, out var prop) && prop != null)
                {
                    map[h] = prop;
                }
            }

            return map;
        }

        // ------------------------
        // Hjelpere: filstier, zip
        // ------------------------

        private static string CreateTempDirectory()
        {
            // Prøv TMP -> TEMP -> TMPDIR -> fallback til Path.GetTempPath()
            var baseTemp =
                Environment.GetEnvironmentVariable("TMP")
                ?? Environment.GetEnvironmentVariable("TEMP")
                ?? Environment.GetEnvironmentVariable("TMPDIR")
                ?? Path.GetTempPath();

            // The N format gives 32 hex digits with no hyphens, which makes a unique, path-safe
            // directory name.
            var dir = Path.Combine(baseTemp, $"linkedin_cv_{Guid.NewGuid():N}");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Failures are ignored on purpose because this runs in a finally block. A leftover temp
        /// directory is preferred over replacing the caller's result or exception.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Only the UTF-16 LE, UTF-16 BE and UTF-8 byte-order marks are recognized. Any other
        /// start, including no BOM at all, returns null so the caller falls back to UTF-8 without
        /// BOM.
        /// </summary>
        private static Encoding? DetectEncoding(Stream stream)
        {
            // Forsøk BOM -> UTF8, UTF16, eller null (da bruker vi UTF8 no BOM)
            long pos = stream.Position;
            // Four bytes are read although the longest mark tested is three.
            Span<byte> buf = stackalloc byte[4];
            // bytesRead guards each check, so a file of one or two bytes cannot match a longer BOM.
            int bytesRead = stream.Read(buf);
            // The position is restored before any check, so whatever is decided here, the reader
            // that follows sees the file from its original start.
            stream.Position = pos;

            if (bytesRead >= 2 && buf[0] == 0xFF && buf[1] == 0xFE)
            {
                return Encoding.Unicode; // UTF-16 LE
            }

            if (bytesRead >= 2 && buf[0] == 0xFE && buf[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode; // UTF-16 BE
            }

            if (bytesRead >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF)
            {
                return new UTF8Encoding(true);
            }

            return null; // vi lar StreamReader bruke default (UTF8 no BOM)
        }

        /// <summary>
        /// Limits are checked before each entry is written, so an over-limit archive stops partway
        /// with an InvalidDataException, and the caller's finally removes what was already written.
        /// Directory entries (names ending in / or \) are skipped and do not count toward the file
        /// limit.
        /// </summary>
        private static void ExtractZipSafely(string zipPath, string destination)
        {
            // Zip-slip beskyttelse
            var fullDest = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator makes the prefix test exact. Without it, a sibling folder
            // such as linkedin_cv_abcX would pass a StartsWith check against linkedin_cv_abc.
            var destWithSlash = fullDest + Path.DirectorySeparatorChar;

            long totalBytes = 0;
            int fileCount = 0;

            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.FullName) || entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    continue; // mappe
                }

                fileCount++;
                if (fileCount > _maxZipFiles)
                {
                    throw new InvalidDataException("Zip archive contains too many files.");
                }

                // entry.Length is the declared uncompressed size. The total is cumulative, so many
                // small files can still exceed the byte limit together.
                totalBytes += entry.Length;
                if (totalBytes > _maxZipTotalBytes)
                {
                    throw new InvalidDataException("Zip archive is too large.");
                }

                // GetFullPath resolves "..", so an entry named "../evil.csv" lands outside
                // destWithSlash, fails the prefix check and aborts the whole extraction.
                var outPath = Path.GetFullPath(Path.Combine(destWithSlash, entry.FullName));
                if (!outPath.StartsWith(destWithSlash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Zip archive entry path traversal detected.");
                }

                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // With overwrite set, an archive that repeats an entry name keeps the last copy
                // instead of throwing.
                entry.ExtractToFile(outPath, overwrite: true);
            }
        }

        // ------------------------
        // Normalisering & konvertering
        // ------------------------

        private static string Normalize(string s)
        {
            // Tåler mellomrom, _, -, flere space, samt diakritikk/underscore-varianter
            var formD = s.Normalize(NormalizationForm.FormD);
            // FormD splits accented letters into a base letter plus combining marks. Dropping
            // NonSpacingMark characters keeps only the base, so "é" becomes "e". Characters with
            // no decomposition, such as "ø", are removed entirely by the ASCII-only regex that
            // follows.
            var sb = new StringBuilder(formD.Length);
            foreach (var ch in formD)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }

            var noDiacritics = sb.ToString();
            // Spaces, underscores, hyphens and all other non-ASCII-alphanumerics are removed.
            // "Field of Study", "field_of_study" and "FieldOfStudy" all become "fieldofstudy"
            // after lowercasing.
            var letters = NonAlphanumericRegex().Replace(noDiacritics, string.Empty); // fjern ikke-alfanumerisk
            return letters.ToLowerInvariant();
        }

        /// <summary>
        /// Blank input returns the target type's default. Numbers are tried in the invariant
        /// culture first and then in nb-NO. Booleans accept true/1/yes/y and false/0/no/n in any
        /// case. Dates go through TryParseDate, and any other type goes through Convert.ChangeType.
        /// Text that cannot be parsed gives null for Nullable targets and zero/false/default
        /// otherwise.
        /// </summary>
        private static object? ConvertTo(string s, Type targetType)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return GetDefaultFor(targetType);
            }

            var nullable = Nullable.GetUnderlyingType(targetType) != null;
            var t = Nullable.GetUnderlyingType(targetType) ?? targetType;

            try
            {
                if (t == typeof(string))
                {
                    return s;
                }

                if (t == typeof(int))
                {
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    {
                        return i;
                    }

                    // prøv norsk format
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.GetCultureInfo("nb-NO"), out i))
                    {
                        return i;
                    }

                    return nullable ? (object?)null : 0;
                }

                if (t == typeof(double))
                {
                    if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d))
                    {
                        return d;
                    }

                    if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.GetCultureInfo("nb-NO"), out d))
                    {
                        return d;
                    }

                    // prøv å bytte komma til punktum
                    if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    {
                        return d;
                    }

                    return nullable ? (object?)null : 0.0;
                }

                if (t == typeof(bool))
                {
                    var v = s.Trim().ToLowerInvariant();
                    if (v is "true" or "1" or "yes" or "y")
                    {
                        return true;
                    }

                    if (v is "false" or "0" or "no" or "n")
                    {
                        return false;
                    }

                    return nullable ? (object?)null : false;
                }

                if (t == typeof(DateTime))
                {
                    if (TryParseDate(s, out var dt))
                    {
                        return dt;
                    }

                    return nullable ? (object?)null : default(DateTime);
                }

                if (t.IsEnum)
                {
                    // Matching ignores case, and Enum.Parse also accepts numeric strings; net48 has
                    // no non-generic TryParse, so a failure throws into the catch below.
                    if (Enum.Parse(t, s, true) is { } ev)
                    {
                        return ev;
                    }

                    return nullable ? (object?)null : Activator.CreateInstance(t);
                }

                // Any type not handled above, such as decimal or long, is converted in the
                // invariant culture. A failure throws into the catch below.
                return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Every conversion exception ends here, so one malformed cell gives a default
                // value instead of aborting the whole CSV parse.
                return GetDefaultFor(targetType);
            }
        }

        private static bool TryParseDate(string s, out DateTime dt)
        {
            // Godta "2018" som januar 2018, og håndter ISO variants også
            if (YearOnlyRegex().Match(s ?? string.Empty) is { Success: true } m &&
                int.TryParse(m.Groups[1].Value, out var year) && year >= 1 && year <= 9999)
            {
                // The range check excludes "0000", which DateTime cannot represent. Without it the
                // constructor would throw here.
                dt = new DateTime(year, 1, 1);
                return true;
            }

            // Først invariant, så engelsk og norsk, og med flere formater
            var cultures = new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("nb-NO") };
            var fmts = new[] { "MMM yyyy", "MMMM yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "MM/dd/yyyy", "dd/MM/yyyy", "yyyy" };

            // For each culture, free parsing is tried before the explicit formats, and the first
            // success wins. The order of the cultures array therefore decides how ambiguous text
            // is read. In en-US, "Mar 2020" parses as 1 March 2020.
            foreach (var c in cultures)
            {
                if (DateTime.TryParse(s, c, DateTimeStyles.AssumeLocal, out dt))
                {
                    return true;
                }

                if (DateTime.TryParseExact(s, fmts, c, DateTimeStyles.AssumeLocal, out dt))
                {
                    return true;
                }
            }

            // dt must be assigned on every path because it is an out parameter. default is
            // 0001-01-01, and callers rely only on the false return.
            dt = default;
            return false;
        }

        /// <summary>
        /// Nullable&lt;T&gt; gives null, other value types give their zero value (0, false,
        /// DateTime.MinValue or the zero enum value), and reference types such as string give null.
        /// </summary>
        private static object? GetDefaultFor(Type t)
        {
            // Return null for nullable or ref types, else default/0/false
            if (Nullable.GetUnderlyingType(t) != null)
            {
                return null;
            }

            if (t.IsValueType)
            {
                return Activator.CreateInstance(t);
            }

            return null;
        }

        // ------------------------
        // Små utils
        // ------------------------

        private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// Blank parts are dropped before joining, so ("Ada", null, "Lovelace") gives "Ada
        /// Lovelace", and an input that is all blank gives null rather than "".
        /// </summary>
        private static string? JoinNonEmpty(string sep, params string?[] parts)
        {
            var nonEmpty = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            return nonEmpty.Length > 0 ? string.Join(sep, nonEmpty!) : null;
        }

        /// <summary>
        /// Blank input and text that TryParseDate rejects both give null, so a bad date in the
        /// export quietly becomes a missing date.
        /// </summary>
        private static DateTime? ParseDateFlexible(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }

            return TryParseDate(s, out var dt) ? dt : null;
        }

        private static string? FormatDateForJsonResume(DateTime? dt)
        {
            if (dt == null)
            {
                return null;
            }

            // Month- or year-only inputs come out as the first day, so "2019" becomes "2019-01-01"
            // and "Mar 2020" becomes "2020-03-01".
            return dt.Value.ToString("yyyy-MM-dd");
        }

        // ------------------------
        // Reader hjelpere
        // ------------------------

        public static string? GetString(object obj, params string[] logicalNames)
        {
            if (obj == null)
            {
                return null;
            }

            // Names are tried in order, and each is matched against the object's public properties
            // by normalized name. Only a non-blank string value is returned, so a property of
            // another type or a blank value moves on to the next name. The first match wins, and
            // null is returned when none of the names produces text.
            foreach (var name in logicalNames)
            {
                var prop = obj.GetType()
                              .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                              .FirstOrDefault(p => Normalize(p.Name) == Normalize(name));
                if (prop != null && prop.GetValue(obj) is string s && !string.IsNullOrWhiteSpace(s))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Only ASCII letters and digits survive. This is why Normalize removes characters such as
        /// "ø" instead of keeping them.
        /// </summary>
        [GeneratedRegex("[^0-9A-Za-z]")]
        private static partial Regex NonAlphanumericRegex();
        /// <summary>
        /// The whole input must be exactly four digits, with optional whitespace around them. Group
        /// 1 captures the digits for TryParseDate.
        /// </summary>
        [GeneratedRegex(@"^\s*(\d{4})\s*$")]
        private static partial Regex YearOnlyRegex();

        // ------------------------
        // DTOer for JSON Resume basics
        // ------------------------

        private sealed record BasicsDto(
            string? name,
            string? label,
            string? image,
            string? email,
            string? phone,
            string? url,
            string? summary,
            LocationDto? location,
            List<ProfileDto>? profiles);

        /// <summary>
        /// Every part of the location is nullable, and BuildBasics always creates this record, even
        /// when all five fields are null.
        /// </summary>
        private sealed record LocationDto(
            string? address,
            string? postalCode,
            string? city,
            string? countryCode,
            string? region);

        /// <summary>
        /// username is always set to null by BuildSocialProfiles. Only network and url carry data.
        /// </summary>
        private sealed record ProfileDto(
            string? network,
            string? username,
            string? url);
    }
}
