/*
 * Holds the prompt text sent to language-model providers: token constants naming the {{...}}
 * placeholders, default system instructions, and default user-prompt templates. It also defines a
 * mutable configuration object whose template properties start from those defaults. CreateDefault
 * additionally fills the case-insensitive per-provider and per-tone system-instruction maps, while
 * a plain new instance leaves both maps empty. Each template embeds the same literal placeholder
 * text as its token constants, so changing a placeholder in one place without the other stops the
 * constant from locating its slot.
 */
using LanneVio.Abstractions;

namespace LanneVio;

internal sealed class PromptConfiguration
{
    /// <summary>
    /// Each token is matched literally against template text. JobDescriptionToken and
    /// ResumeElementsToken occur in DefaultMatchingPromptTemplate, and JobAdTextToken,
    /// MaxSelectionsToken and MinConfidencePercentToken occur in
    /// DefaultCustomizerSelectionTemplate.
    /// </summary>
    public const string JobDescriptionToken = "{{jobDescription}}";
    public const string ResumeElementsToken = "{{resumeElements}}";
    public const string JobAdTextToken = "{{jobAdText}}";
    public const string MaxSelectionsToken = "{{maxSelections}}";
    public const string MinConfidencePercentToken = "{{minConfidencePercent}}";
    /// <summary>
    /// Placeholders of the heuristic-analyzer template; the names differ from the token text
    /// ({{inputText}}, {{localHeuristicReport}}).
    /// </summary>
    public const string HeuristicInputTextToken = "{{inputText}}";
    public const string HeuristicLocalReportToken = "{{localHeuristicReport}}";
    /// <summary>
    /// Placeholders of the validation-assistant template; ValidationJsonToken carries the text
    /// {{resumeJson}}.
    /// </summary>
    public const string ValidationIssuesToken = "{{validationIssues}}";
    public const string ValidationJsonToken = "{{resumeJson}}";
    /// <summary>
    /// Shared by SystemInstructionDefault and by all three provider entries that CreateDefault
    /// adds.
    /// </summary>
    public const string DefaultSystemInstruction =
        "Role: You are a strict resume-matching engine. Use only provided resume data, " +
        "never invent content, and always return valid JSON that matches the exact output " +
        "format requested in the user prompt.";

    /// <summary>
    /// Asks for a JSON object with a single matchedIds string array, ordered most relevant first
    /// and with no count limit. Lines are joined with CRLF.
    /// </summary>
    public const string DefaultMatchingPromptTemplate =
        "Inputs:\r\n" +
        "- Job description: {{jobDescription}}\r\n" +
        "- Resume elements with unique IDs: {{resumeElements}}\r\n" +
        "Output format (strict):\r\n" +
        "{\r\n" +
        "  \"matchedIds\": [\r\n" +
        "    \"ID-001\",\r\n" +
        "    \"ID-014\",\r\n" +
        "    \"ID-022\",\r\n" +
        "    ...\r\n" +
        "  ]\r\n" +
        "}\r\n\r\n" +
        "Selection rules:\r\n" +
        "- Return only IDs, nothing else.\r\n" +
        "- Include all IDs whose content is relevant to the job description — no upper or lower limit.\r\n" +
        "- Relevance means explicit overlap with required skills, responsibilities, tools, technologies, domain knowledge, or experience mentioned in the job description.\r\n" +
        "- Do not rewrite or interpret the content behind the IDs.\r\n" +
        "- Do not invent or infer experience not present in the resume data.\r\n" +
        "- If a job-description requirement has no matching resume element, simply omit it.\r\n" +
        "- Preserve the order of relevance: most relevant IDs first.\r\n\r\n" +
        "Matching logic:\r\n" +
        "- Prioritize IDs tied to core responsibilities, required competencies, and domain-specific experience.\r\n" +
        "- Include both high-level and detailed elements if they match the job description.\r\n" +
        "- Ignore elements that are unrelated or only tangentially relevant.";

    /// <summary>
    /// Norwegian-language template that starts with the job ad text. It expects a "selected" array
    /// of objects holding an id and an integer confidence from 0 to 100. The count is capped by
    /// {{maxSelections}}, and entries below {{minConfidencePercent}} are to be dropped.
    /// </summary>
    public const string DefaultCustomizerSelectionTemplate =
        "{{jobAdText}}\r\n\r\n" +
        "Oppgave:\r\n" +
        "Velg de mest relevante CV-elementene fra Resume JSON opp mot stillingsannonsen.\r\n" +
        "Returner kun gyldig JSON (ingen forklaring, ingen markdown).\r\n\r\n" +
        "Krav:\r\n" +
        "- Maks {{maxSelections}} valgte elementer.\r\n" +
        "- Ta kun med elementer som har confidence >= {{minConfidencePercent}} (heltall 0-100).\r\n" +
        "- Prioriter konkrete matcher på kompetanse, erfaring, domene og leveranser.\r\n" +
        "- Velg på nivå 2-elementer (hvert element har unik id).\r\n" +
        "- Returner kun id-verdier fra inputdata.\r\n" +
        "- Ikke returner paths, forklaringer eller annen tekst.\r\n\r\n" +
        "Svarformat:\r\n" +
        "{\r\n" +
        "  \"selected\": [\r\n" +
        "    { \"id\": \"node-0001\", \"confidence\": 88 },\r\n" +
        "    { \"id\": \"node-0002\", \"confidence\": 74 }\r\n" +
        "  ]\r\n" +
        "}";

    /// <summary>
    /// The three tone-specific instructions below are the values CreateDefault stores under the
    /// HeuristicAnalyzer, ValidationAssistant and AiAssistedCvManipulator keys.
    /// </summary>
    public const string DefaultHeuristicAnalyzerSystemInstruction =
        "Role: You are a deterministic CV heuristic-analysis reviewer. Critique and improve " +
        "the provided heuristic output only, do not invent source facts, and return plain text only.";

    public const string DefaultValidationAssistantSystemInstruction =
        "Role: You are a strict JSON validation assistant. Use only the provided validation issues " +
        "and JSON input, do not invent schema facts, and return concise plain text guidance.";

    public const string DefaultAiCvManipulatorSystemInstruction =
        "Role: You are an AI-assisted CV manipulation assistant. Follow the user instruction exactly, " +
        "use only the supplied CV data as source material, do not invent facts, and return only the " +
        "final transformed result.";

    /// <summary>
    /// Requests a four-part plain-text critique of a local heuristic report, given the original CV
    /// text and that report.
    /// </summary>
    public const string DefaultHeuristicAnalyzerTemplate =
        "Oppgave:\r\n" +
        "Vurder kvaliteten på en lokal heuristisk analyse av CV-tekst. Bruk kun informasjonen under.\r\n" +
        "Ikke finn på ny CV-informasjon som ikke finnes i input.\r\n\r\n" +
        "Outputkrav (ren tekst, ingen markdown):\r\n" +
        "1. Kort vurdering (1-3 setninger)\r\n" +
        "2. Mulige feilklassifiseringer\r\n" +
        "3. Manglende mønstre/regex-forslag\r\n" +
        "4. Konkrete forbedringsforslag (punktliste)\r\n\r\n" +
        "Original CV-tekst:\r\n" +
        "{{inputText}}\r\n\r\n" +
        "Lokal heuristisk rapport:\r\n" +
        "{{localHeuristicReport}}";

    /// <summary>
    /// Requests a three-part plain-text explanation built from validation issues and the JSON they
    /// refer to.
    /// </summary>
    public const string DefaultValidationAssistantTemplate =
        "Oppgave:\r\n" +
        "Forklar valideringsfeil kort og foreslå konkrete neste steg for retting.\r\n" +
        "Bruk kun feilene og JSON-innholdet under.\r\n\r\n" +
        "Outputkrav (ren tekst, ingen markdown):\r\n" +
        "1. Kort oppsummering\r\n" +
        "2. Mest sannsynlig årsak (1-3 punkter)\r\n" +
        "3. Konkrete forslag til retting (maks 5 punkter)\r\n\r\n" +
        "Valideringsfeil:\r\n" +
        "{{validationIssues}}\r\n\r\n" +
        "JSON:\r\n" +
        "{{resumeJson}}";

    /// <summary>
    /// Its placeholders {{instruction}} and {{cvData}} have no token constant in this class.
    /// </summary>
    public const string DefaultAiCvManipulatorTemplate =
        "Oppgave:\r\n" +
        "Bruk instruksjonen under til å transformere CV-dataene.\r\n" +
        "Følg instruksjonen nøyaktig.\r\n" +
        "Bruk kun opplysninger som finnes i inputdataene.\r\n" +
        "Ikke legg til fakta som ikke finnes i kildedataene.\r\n" +
        "Returner kun sluttresultatet uten forklaring, uten markdown og uten ekstra innramming, " +
        "med mindre instruksjonen eksplisitt ber om et bestemt format.\r\n\r\n" +
        "Instruksjon:\r\n" +
        "{{instruction}}\r\n\r\n" +
        "CV-data:\r\n" +
        "{{cvData}}";

    /// <summary>
    /// The collection initializers add entries to the dictionaries that the get-only properties
    /// already created, which is why they work without setters.
    /// </summary>
    public static PromptConfiguration CreateDefault() => new()
    {
        SystemInstructionByProvider =
        {
            ["OpenAI"] = DefaultSystemInstruction,
            ["AzureOpenAI"] = DefaultSystemInstruction,
            ["Anthropic"] = DefaultSystemInstruction
        },
        SystemInstructionByTone =
        {
            ["HeuristicAnalyzer"] = DefaultHeuristicAnalyzerSystemInstruction,
            ["ValidationAssistant"] = DefaultValidationAssistantSystemInstruction,
            ["AiAssistedCvManipulator"] = DefaultAiCvManipulatorSystemInstruction
        }
    };
    public string SystemInstructionDefault { get; set; } = DefaultSystemInstruction;
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so a lookup for "openai" finds the "OpenAI" entry, and
    /// adding two keys that differ only in case throws.
    /// </summary>
    public Dictionary<string, string> SystemInstructionByProvider { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> SystemInstructionByTone { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Settable, so callers may replace a default template; a replacement should keep the
    /// placeholder text that the token constants expect.
    /// </summary>
    public string MatchingPromptTemplate { get; set; } = DefaultMatchingPromptTemplate;
    public string CustomizerSelectionTemplate { get; set; } = DefaultCustomizerSelectionTemplate;
    public string HeuristicAnalyzerTemplate { get; set; } = DefaultHeuristicAnalyzerTemplate;
    public string ValidationAssistantTemplate { get; set; } = DefaultValidationAssistantTemplate;
}
