/*
 * Turns a validation error message and its JSON path into one Norwegian hint, or null when no rule
 * fits. BuildSuggestion trims both inputs and tries its rules in a fixed order: parse errors, date
 * fields or date-style messages, missing required fields, fields kept as text, then type
 * mismatches. It returns the hint of the first rule that matches. Private predicates test path
 * suffixes or message substrings without regard to case, and the Describe helpers turn the path or
 * its parent into readable text.
 */
using System.Text.RegularExpressions;

namespace LanneVio.Validator;

public static partial class ValidationSuggestionBuilder
{
    public static string? BuildSuggestion(string? message, string? path)
    {
        // Null comes back at once only when both inputs are blank; otherwise a null input becomes
        // an empty string, so no helper ever receives null.
        if (string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(path))
            return null;

        var normalizedMessage = message?.Trim() ?? string.Empty;
        var normalizedPath = path?.Trim() ?? string.Empty;

        // Parse errors come first because such a message names no field, so any path-based hint
        // would mislead.
        if (normalizedMessage.Contains("parse failed", StringComparison.OrdinalIgnoreCase) ||
            normalizedMessage.Contains("invalid json", StringComparison.OrdinalIgnoreCase))
        {
            return "Kontroller komma, anførselstegn og avsluttende parenteser/klammer før du validerer på nytt.";
        }

        // A date path outranks the later rules, so a "required" message on ".../startDate" still
        // gets the date hint.
        if (LooksLikeDatePath(normalizedPath) || LooksLikeDateMessage(normalizedMessage))
        {
            return $"Bruk ISO-dato som tekst på {DescribePath(normalizedPath)}: yyyy, yyyy-MM eller yyyy-MM-dd.";
        }

        // Only a message about required properties names a missing field: its first quoted word.
        var missingField = normalizedMessage.Contains("required", StringComparison.OrdinalIgnoreCase) ? TryExtractMissingField(normalizedMessage) : null;
        // The regexes demand at least one character between quotes, so this only rejects a missing
        // match or a name made of whitespace.
        if (!string.IsNullOrWhiteSpace(missingField))
        {
            return $"Legg til obligatorisk felt '{missingField}' under {DescribeParentPath(normalizedPath)}.";
        }

        // This check needs no message text and comes before the type check, whose broad keywords
        // would otherwise answer these paths with a generic hint.
        if (LooksLikeStringField(normalizedPath))
        {
            return $"Verdien på {DescribePath(normalizedPath)} bør lagres som tekststreng i JSON, ikke som tall eller objekt.";
        }

        if (LooksLikeTypeMismatch(normalizedMessage))
        {
            return $"Kontroller at {DescribePath(normalizedPath)} har riktig JSON-type i henhold til schema, for eksempel tekst, tall, objekt eller liste.";
        }

        return null;
    }

    private static bool LooksLikeDatePath(string path)
    {
        return path.EndsWith("/date", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/startDate", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/endDate", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".date", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".startDate", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".endDate", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeDateMessage(string message)
    {
        return message.Contains("ascii digit", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("failed to parse", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("correct format", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeStringField(string path)
    {
        return path.EndsWith("/postalCode", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/phone", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/email", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/url", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("/score", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".postalCode", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".phone", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".email", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".url", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".score", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeTypeMismatch(string message)
    {
        // Words such as "string" or "expected" appear in most schema messages, so this acts as the
        // last catch before returning null.
        return message.Contains("type", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("expected", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("string", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("object", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("array", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("integer", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("number", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("boolean", StringComparison.OrdinalIgnoreCase);
    }

    private static string DescribePath(string path)
    {
        // "#", "$" and "/" are treated as the root, so the hint speaks of the value itself rather
        // than a field.
        if (string.IsNullOrWhiteSpace(path) || path == "#" || path == "$" || path == "/")
            return "den aktuelle verdien";

        return $"feltet {path}";
    }

    private static string DescribeParentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path == "#" || path == "$" || path == "/")
            return "rotobjektet";

        // Backslashes count as separators, the same as forward slashes.
        var normalized = path.Replace('\\', '/');
        var lastSlash = normalized.LastIndexOf('/');
        // Example: "/address/postalCode" has its last slash at index 8, giving "objektet
        // /address". For "/name" the last slash is at index 0, so the method goes on to the dot
        // check.
        if (lastSlash > 1)
            return $"objektet {normalized[..lastSlash]}";

        // Example: "$.person.email" has no slash and its last dot at index 8, giving "objektet
        // $.person". A path with neither separator is returned whole.
        var lastDot = normalized.LastIndexOf('.');
        if (lastDot > 0)
            return $"objektet {normalized[..lastDot]}";

        return $"objektet {normalized}";
    }

    private static string? TryExtractMissingField(string message)
    {
        // Double quotes are tried first, and single quotes only when there is no double-quoted
        // name. So `required ["name"] and 'x'` yields name.
        var match = MissingFieldRegex().Match(message);
        if (match.Success)
            return match.Groups["field"].Value;

        var altMatch = MissingFieldSingleRegex().Match(message);
        if (altMatch.Success)
            return altMatch.Groups["field"].Value;

        return null;
    }

    /// <summary>
    /// Captures the text inside the first pair of double quotes; an empty pair does not match.
    /// </summary>
    [GeneratedRegex("\"(?<field>[^\"]+)\"", RegexOptions.Compiled)]
    private static partial Regex MissingFieldRegex();

    [GeneratedRegex("'(?<field>[^']+)'", RegexOptions.Compiled)]
    private static partial Regex MissingFieldSingleRegex();
}
