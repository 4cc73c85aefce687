namespace LanneVio.Validator;

/// <summary>
/// Represents the result of a JSON schema validation operation.
/// </summary>
public class SchemaValidationResult
{
    /// <summary>
    /// Gets or sets a value indicating whether the validation passed.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Gets a list of human-friendly validation suggestions.
    /// </summary>
    /// <param name="maxSuggestions">Maximum number of suggestions to return.</param>
    /// <returns>A distinct list of suggestions without duplicates/empty values.</returns>
    public IReadOnlyList<string> GetSuggestions(int maxSuggestions = 3)
    {
        // Null or empty Errors, or a non-positive maxSuggestions, gives an empty list.
        if (Errors == null || Errors.Count == 0 || maxSuggestions <= 0)
            return Array.Empty<string>();

        // Trims first, then drops blanks and exact duplicates, keeping first-seen order. Example:
        // [" Fix A", "Fix A", "", "Fix B"] with max 3 gives ["Fix A", "Fix B"].
        return [.. Errors
            .Select(error => error?.Suggestion?.Trim())
            .Where(suggestion => !string.IsNullOrWhiteSpace(suggestion))
            .Distinct(StringComparer.Ordinal)
            .Take(maxSuggestions)
            .Cast<string>()];
    }

    /// <summary>
    /// Gets or sets the list of validation errors with paths and optional suggestions.
    /// </summary>
    public IList<UnifiedValidationError> Errors { get; set; } = [];
}

/// <summary>
/// Path is null for whole-document failures, such as parse or schema-load errors.
/// </summary>
public class UnifiedValidationError
{
    public string Message { get; set; } = string.Empty;
    public string? Suggestion { get; set; }
    public string? Path { get; set; }
}
