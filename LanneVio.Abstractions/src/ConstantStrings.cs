namespace LanneVio.Abstractions;

/// <summary>
/// Application-wide string constants for resume data processing (basics, awards, certificates, etc.)
/// and file handling (JSON schemas, export templates, file dialogs).
/// Eliminates magic strings and provides localization-ready resource keys.
/// </summary>
/// <remarks>
/// Covers:
/// - JSON resume schema node names (awards, certificates, basics, education, etc.)
/// - Resume field information keys (awarder, title, email, phone, location, etc.)
/// - File filter patterns for import/export (JSON, Word, Europass CV, LinkedIn CV)
/// - Application metadata (app name, company name)
/// </remarks>
public static class ConstantStrings
{
    /// <summary>
    /// Marker indicating a resume has unsaved modifications; appended to title bar.
    /// </summary>
    public const string NotSavedIndicator = "*";

    #region Universell
    /// <summary>
    /// String forms of JSON literals, for comparing raw token text rather than typed values.
    /// </summary>
    public const string constTrue = "true";
    public const string constFalse = "false";
    public const string constNull = "null";

    #endregion


    /// <summary>
    /// The capitalised and lower-case forms are separate keys, so both spellings must be kept if
    /// either is matched.
    /// </summary>
    public const string Ansvarsområder = "Ansvarsområder";
    public const string ansvarsomrader = "ansvarsomrader";
    /// <summary>
    /// Lower-case application identifier, distinct from any display name.
    /// </summary>
    public const string AppName = "lannevio";

    public const string area = "area";
    public const string awarder = "awarder";
    public const string awards = "awards";
    public const string constAwards = "awards";
    /// <summary>
    /// basics and BasicsNodeName hold the same value; changing one without the other would split
    /// lookups of the same node.
    /// </summary>
    public const string basics = "basics";
    public const string BasicsNodeName = "basics";
    /// <summary>
    /// Dotted path addressing the summary field under the basics node.
    /// </summary>
    public const string basicsdotsummary = "basics.summary";

    public const string certificates = "certificates";
    public const string constCertificates = "certificates";

    public const string city = "city";
    /// <summary>
    /// Display company name; orgName below is its slug form, and the two are kept separately.
    /// </summary>
    public const string CompanyName = "Cynomex Consulting";
    public const string constEducation = "education";
    public const string education = "education";
    public const string constemail = "email";
    public const string email = "email";
    public const string constendDate = "endDate";
    public const string endDate = "endDate";
    public const string constEntity = "entity";
    public const string constEntry = "Entry";
    /// <summary>
    /// Same value as constFalse; both names stay in use as equals.
    /// </summary>
    public const string constFalse2 = "false";
    public const string fluency = "fluency";
    public const string constFrom = "From";
    public const string highlights = "highlights";
    public const string constHighlights = "highlights";
    /// <summary>
    /// Upper- and lower-case variants exist side by side, as with the other local section names.
    /// </summary>
    public const string hovedoppgaver = "hovedoppgaver";
    public const string Hovedoppgaver = "Hovedoppgaver";
    public const string image = "image";
    public const string institution = "institution";
    public const string constInstitution = "institution";
    public const string interests = "interests";
    public const string constInterests = "interests";

    /// <summary>
    /// Key identifying the issuing organization or authority.
    /// </summary>
    public const string issuer = "issuer";

    /// <summary>
    /// The plain and const-prefixed pairs in this class carry identical values; any edit must be
    /// made to both.
    /// </summary>
    public const string keywords = "keywords";
    public const string constKeywords = "keywords";
    /// <summary>
    /// Capitalised and lower-case forms of the same section name, kept as separate keys.
    /// </summary>
    public const string kvalifikasjoner = "kvalifikasjoner";
    public const string Kvalifikasjoner = "Kvalifikasjoner";
    /// <summary>
    /// Key identifying the label or display name of a field or item.
    /// </summary>
    public const string label = "label";
    public const string constLanguage = "language";
    public const string language = "language";
    public const string constLanguages = "languages";
    public const string languages = "languages";
    public const string level = "level";
    /// <summary>
    /// Key identifying location information.
    /// </summary>
    public const string location = "location";
    /// <summary>
    /// constname and constName differ only by case in value, so they are not interchangeable keys.
    /// </summary>
    public const string constname = "name";
    public const string constName = "Name";
    /// <summary>
    /// Key identifying whether the item is a native language or native skill.
    /// </summary>
    public const string native = "native";

    /// <summary>
    /// Key identifying the network type (e.g., LinkedIn, GitHub, Twitter).
    /// </summary>
    public const string network = "network";
    /// <summary>
    /// Each const-prefixed key here holds the same value as its plain-named twin.
    /// </summary>
    public const string constNetwork = "network";
    public const string organization = "organization";
    public const string constOrganization = "organization";
    /// <summary>
    /// Refers to the organization slug rather than entire org name.
    /// </summary>
    public const string orgName = "cynomex-consulting";

    #region Resume field information keys
    /// <summary>
    /// Contains a space, so it cannot serve as a bare identifier-style key.
    /// </summary>
    public const string Personlige_egenskaper = "Personlige egenskaper";
    /// <summary>
    /// Key identifying phone number information.
    /// </summary>
    public const string phone = "phone";
    public const string constphone = "phone";
    public const string position = "position";
    public const string constPosition = "position";
    /// <summary>
    /// Key identifying postal code information.
    /// </summary>
    public const string postalCode = "postalCode";
    public const string constpostalCode = "postalCode";
    public const string profiles = "profiles";
    public const string constProfiles = "profiles";
    public const string projects = "projects";
    public const string constProjects = "projects";
    public const string publications = "publications";
    public const string constPublications = "publications";
    public const string publisher = "publisher";

    /// <summary>
    /// Key identifying reference or testimonial information.
    /// </summary>
    public const string reference = "reference";
    public const string references = "references";
    public const string constReferences = "references";
    /// <summary>
    /// Key identifying administrative region or state.
    /// </summary>
    public const string region = "region";
    /// <summary>
    /// Field key used by publication entries alongside publisher.
    /// </summary>
    public const string releaseDate = "releaseDate";
    #endregion


    /// <summary>
    /// Capitalised constants such as Requirement, Score and Section differ from their lower-case
    /// field keys and do not match them in case-sensitive lookups.
    /// </summary>
    public const string constRequirement = "Requirement";
    public const string constRoles = "roles";
    /// <summary>
    /// Root key of the tree; ResumeRootNode uses a different value, "resume".
    /// </summary>
    public const string constroot = "root";
    public const string constScore = "Score";
    /// <summary>
    /// Key identifying score or rating information.
    /// </summary>
    public const string score = "score";
    public const string constscore = "score";
    public const string constSection = "Section";
    public const string constSkills = "skills";
    public const string conststartDate = "startDate";
    public const string studyType = "studyType";
    /// <summary>
    /// Key identifying summary or overview information.
    /// </summary>
    public const string summary = "summary";
    /// <summary>
    /// Key identifying summary text.
    /// </summary>
    public const string Summary = "Summary";
    /// <summary>
    /// Display or format names with their own casing; these differ from the lower-case ids in
    /// ModuleFormatIds.
    /// </summary>
    public const string constTeamtailor = "Teamtailor";
    public const string constText = "Text";
    public const string consttext = "text";
    public const string title = "title";
    public const string constTitle = "title";
    /// <summary>
    /// Key identifying tokens or API key mappings.
    /// </summary>
    public const string constTokens = "Tokens";
    /// <summary>
    /// Fallback labels; constUnknownEntry is the longer form for whole entries.
    /// </summary>
    public const string constUnknown = "Unknown";
    public const string constUnknownEntry = "Unknown Entry";
    public const string consturl = "url";
    public const string url = "url";
    public const string username = "username";
    public const string volunteer = "volunteer";
    public const string constVolunteer = "volunteer";
    public const string constWebcruiter = "WebCruiter";
    public const string constWork = "work";
    /// <summary>
    /// Key identifying the street address.
    /// </summary>
    public const string address = "address";
    /// <summary>
    /// constdate and date are identical values.
    /// </summary>
    public const string constdate = "date";
    public const string date = "date";
    /// <summary>
    /// Key identifying ISO country code.
    /// </summary>
    public const string countryCode = "countryCode";
    public const string courses = "courses";
    public const string constCourses = "courses";
    public const string description = "description";
    /// <summary>
    /// Same value as constTrue.
    /// </summary>
    public const string constTrue2 = "true";
    /// <summary>
    /// Root node name of a résumé tree, unlike constroot.
    /// </summary>
    public const string ResumeRootNode = "resume";
    /// <summary>
    /// Capitalised singular, so it does not match the lower-case skills key.
    /// </summary>
    public const string Skill = "Skill";

    #region File filters
    /// <summary>
    /// Dialog filters use the "label|pattern" pairing; each entry needs an even number of
    /// '|'-separated parts.
    /// </summary>
    public const string constJsonResumeFilter = "JSONResume (*.json)|*.json";
    public const string constTeamtailorFilter = "Teamtailor (*.json)|*.json";
    public const string constWebcruiterFilter = "Webcruiter (*.json)|*.json";

    public const string constEuropassCVFilter = "EuropassCV (*.xml)|*.xml";
    /// <summary>
    /// LinkedIn export is read from a .zip archive rather than a single JSON or XML file.
    /// </summary>
    public const string constLinkedinCVFilter = "LinkedinCV (*.zip)|*.zip";
    #endregion

    #region File dialog configuration
    /// <summary>
    /// JSON file filter for LanneVio-specific JSON files (setup wizards, skill configurations).
    /// </summary>
    public const string JsonFileDialogFilter = "JSON filer (*.json)|*.json| Alle filer (*.*)|*.*";

    /// <summary>
    /// General text file filter for LanneVio file selection dialogs.
    /// </summary>
    public const string OpenfileDialogFilter = "Tekstfiler (*.txt)|*.txt|Alle filer (*.*)|*.*";
    #endregion

    #region JSON resume schema node names
    /// <summary>
    /// The leading '$' is part of the JSON property name and must stay.
    /// </summary>
    public const string schema = "$schema";
    public const string version = "version";
    public const string lastModified = "lastModified";
    public const string canonical = "canonical";
    /// <summary>
    /// Generic discriminator key, also used with the postal value below.
    /// </summary>
    public const string type = "type";

    /// <summary>
    /// Default display text for work positions without an employer specified.
    /// </summary>
    public const string UnknownEmployerNo = "Ukjent arbeidsgiver";
    /// <summary>
    /// Default display text for education entries without an institution specified.
    /// </summary>
    public const string UnknownInstitutionNo = "Ukjent institusjon";
    /// <summary>
    /// Interest group label for personal / non-work-related interests.
    /// </summary>
    public const string InterestsPersonalGroupNo = "Personlig";
    /// <summary>
    /// Skill group label for domain-specific technical skills.
    /// </summary>
    public const string SkillsDomainGroupNo = "Fagområder";
    /// <summary>
    /// Skill group label for development and engineering tools.
    /// </summary>
    public const string SkillsToolsGroupNo = "Verktøy";
    /// <summary>
    /// Default ISO 3166-1 alpha-2 country code used when locale is Norwegian.
    /// </summary>
    public const string DefaultCountryCodeNO = "NO";
    /// <summary>
    /// Display name for LinkedIn network profiles.
    /// </summary>
    public const string NetworkLinkedIn = "LinkedIn";
    /// <summary>
    /// Display name for GitHub network profiles.
    /// </summary>
    public const string NetworkGitHub = "GitHub";
    /// <summary>
    /// Display name for Twitter network profiles.
    /// </summary>
    public const string NetworkTwitter = "Twitter";
    /// <summary>
    /// Display name for generic web network profiles.
    /// </summary>
    public const string NetworkWeb = "Web";
    /// <summary>
    /// Identifier for Europass CV format fileType value.
    /// </summary>
    public const string fileTypeEuropassCV = "europass-cv";
    /// <summary>
    /// Address label word in Norwegian.
    /// </summary>
    public const string AddressNoWord = "Adresse";
    /// <summary>
    /// Address label word in English.
    /// </summary>
    public const string AddressEnWord = "Address";
    /// <summary>
    /// Regex pattern matching common resume name header labels.
    /// </summary>
    public const string NameHeaderPattern = "navn|name";
    /// <summary>
    /// Regex pattern matching present/current date indicators in Norwegian and English.
    /// </summary>
    public const string DateToPresentPattern = "nå|present|current";
    /// <summary>
    /// Regex pattern matching common tool/technology keywords for skill detection.
    /// </summary>
    public const string ToolKeywordsPattern =
        @"^(?i)(jira|confluence|power\s*bi|excel|word|office\s*365|microsoft\s*365|azure|git|github|gitlab|sql|python|c#|java|.net|node|react|vue|docker|kubernetes)(?-i)$";
    /// <summary>
    /// Regex pattern matching Norwegian and English academic subject areas.
    /// </summary>
    public const string StudyAreaPattern =
        @"(informatikk|datateknologi|økonomi|informasjonssystemer|pedagogikk|helsefag|rettsvitenskap|statistikk|markedsføring)";
    /// <summary>
    /// Regex pattern matching academic study type designations.
    /// </summary>
    public const string StudyTypePattern = @"(master|bachelor|ph\.?d|doktorgrad|fagskole|årsstudium)";
    /// <summary>
    /// Regex pattern matching Norwegian institution naming conventions.
    /// </summary>
    public const string InstitutionPattern =
        @"(Universitet(et)? i [A-ZÆØÅ][\p{L}\- ]+|Høgskol(en)? i [A-ZÆØÅ][\p{L}\- ]+|[A-ZÆØÅ][\p{L}\- ]+ (Universitet|University|Høgskolen|College))";
    /// <summary>
    /// Short word abbreviation for CV keyword detection.
    /// </summary>
    public const string CV = "CV";
    /// <summary>
    /// Ellipsis character used in pattern matching for text truncation indicators.
    /// </summary>
    public const string EllipsisChar = "…";

    /// <summary>
    /// Postal address type identifier.
    /// </summary>
    public const string postal = "postal";
    #endregion

}
