using System;
using System.Text.Json;

namespace LanneVio;

internal static class ImportedResumeReviewPolicy
{
    /// <summary>
    /// Only "pdf-resume" and "word-resume", ignoring case, need review; null or any other id
    /// returns false.
    /// </summary>
    public static bool RequiresReview(string formatId)
    {
        return string.Equals(formatId, "pdf-resume", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(formatId, "word-resume", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gate an LLM-produced ResumeData draft before it is deserialized. Chat-model providers can return
    /// prose around the JSON, or model text that is not a top-level object; deserializing that directly
    /// would throw or silently produce a default object.
    /// </summary>
    public static ImportedResumeDraftValidationResult ValidateDraft(string? json)
    {
        // Whitespace-only input is reported as Empty rather than reaching the parser as
        // InvalidJson.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ImportedResumeDraftValidationResult(false, ImportedResumeDraftValidationError.Empty, null);
        }

        try
        {
            using var document = JsonDocument.Parse(json);

            // JSON that parses as an array, string, number or the literal null is still rejected.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? new ImportedResumeDraftValidationResult(true, ImportedResumeDraftValidationError.None, null)
                : new ImportedResumeDraftValidationResult(false, ImportedResumeDraftValidationError.RootNotObject, null);
        }
        catch (JsonException ex)
        {
            return new ImportedResumeDraftValidationResult(false, ImportedResumeDraftValidationError.InvalidJson, ex.Message);
        }
    }
}
