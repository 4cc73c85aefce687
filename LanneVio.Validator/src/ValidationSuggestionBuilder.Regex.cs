using System.Text.RegularExpressions;

namespace LanneVio.Validator;

public static partial class ValidationSuggestionBuilder
{
    private static partial Regex MissingFieldRegex() => GeneratedRegexAttribute.Get(typeof(ValidationSuggestionBuilder), nameof(MissingFieldRegex));

    private static partial Regex MissingFieldSingleRegex() => GeneratedRegexAttribute.Get(typeof(ValidationSuggestionBuilder), nameof(MissingFieldSingleRegex));
}
