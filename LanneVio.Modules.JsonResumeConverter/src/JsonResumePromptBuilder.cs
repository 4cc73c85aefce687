using LanneVio.Abstractions;

namespace LanneVio.Modules.JsonResumeConverter;

/// <summary>
/// Prompt builder for JSON Resume extraction.
/// This is the module-owned implementation of the prompt contract.
/// </summary>
public sealed class JsonResumePromptBuilder : IJsonResumePromptBuilder
{
    public string BuildSystemInstruction(string? providerName = null)
    {
        return PromptService.GetSystemInstruction();
    }

    public string BuildUserPrompt(JsonResumePromptInput input)
    {
        // A null input or missing CV text becomes an empty string, and a null input also passes a
        // null schema override.
        return PromptService.BuildPrompt(input?.NormalizedCvText ?? string.Empty, input?.SchemaOverride);
    }
}
