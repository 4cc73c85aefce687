/*
 * Validates JSON text against a JSON Schema and turns the result into flat lists of message,
 * pointer path and suggestion. The text is normalized, parsed with System.Text.Json, then
 * evaluated by JsonSchema.Net against a schema built by GetSchema. GetSchema also loads
 * schema-like sibling files into one registry and keeps the result in a static cache that every
 * instance shares. ExtractErrors walks the nested evaluation results and picks the most specific
 * instance path for each error, scanning the document for bad date strings when an error points
 * only at the root. Format failures are softened: an exception during evaluation triggers a retry
 * without format checks, and a result whose errors are all format-like and rooted counts as valid.
 */
using System.Text.Json;
using Json.Schema;
using SC.Module.Logger;
using System.Diagnostics;

namespace LanneVio.Validator;

public class JsonValidationHelper
{
    // Bruk Shared sitt schema-pathoppløsning slik at alle projekter peker til samme kilde.
    private readonly string _schemaPath = LanneVio.Shared.JsonResumeSchemaSettings.ResolveSchemaPath();

    private readonly SC.Module.Logger.Logger _logger = new(null);

    // Schema cache keyed by resolved schema path, invalidated when the file changes.
    private sealed class SchemaCacheEntry
    {
        /// <summary>
        /// The schema built from the root file; sibling files only feed its registry.
        /// </summary>
        public required JsonSchema Schema { get; init; }
        /// <summary>
        /// The newest last-write time across the root and its sibling files when the entry was
        /// built; any later change to one of those files makes the entry stale.
        /// </summary>
        public required DateTime WriteTimeUtc { get; init; }
        public required BuildOptions BuildOptions { get; init; }
    }
    /// <summary>
    /// Static, so one lock guards the cache across all instances; GetSchema holds it for the whole
    /// check-and-rebuild step.
    /// </summary>
    private static readonly Lock _schemaLock = new();
    /// <summary>
    /// Case-insensitive keys, so two spellings of the same path that differ only in letter case
    /// share one entry.
    /// </summary>
    private static readonly Dictionary<string, SchemaCacheEntry> _schemaCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared default options: format keywords are enforced and output uses the list format; the
    /// private ValidateSchema overload builds a relaxed copy only when these throw.
    /// </summary>
    private static readonly EvaluationOptions _cachedEvalOptions = new()
    {
        RequireFormatValidation = true,
        OutputFormat = OutputFormat.List
    };

    /// <summary>
    /// Returns true only when the JSON parses and passes the schema; on schema failure errorSummary
    /// holds one line per error, and it stays empty in every other case.
    /// </summary>
    public bool ValidateAndReportJson(string jsonData, out string errorSummary)
    {
            errorSummary = string.Empty;
            string normalizedJson;
            try
            {
                // Normalization runs first so that both the parse check and the schema check see
                // the normalized text.
                normalizedJson = NormalizeJson(jsonData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to normalize JSON: {Msg}", ex.Message);
                // Fallback to original JSON if normalization fails
                normalizedJson = jsonData;
            }

            // This parse only gates the schema step; ValidateSchema below takes the string and
            // parses it again on its own.
            if (!TryParseJson(normalizedJson, out var jsonDocument))
            {
                Trace.TraceWarning("JSON data er ikke gyldig. Sjekk strukturen.");
                return false;
            }

            if (jsonDocument != null)
            {
                using (jsonDocument)
                {
                    var validationResult = ValidateSchema(normalizedJson);
                    if (!validationResult.IsValid)
                    {
                        // Each error becomes "- message at path", or "- message (no path)" when
                        // the path is blank; for example, message "required: missing" with path
                        // "#/basics" gives "- required: missing at #/basics".
                        errorSummary = string.Join(Environment.NewLine, validationResult.Errors
                            .Select(error => {
                                var path = string.IsNullOrWhiteSpace(error.Path) ? "(no path)" : $"at {error.Path}";
                                return $"- {error.Message} {path}";
                            }));
                        Trace.TraceWarning("Validation Errors:{0}{1}", Environment.NewLine, errorSummary);
                        return false;
                    }
                    return true;
                }
            }

            return false;
    }

    /// <summary>
    /// Public entry that never throws for bad input: a parse failure becomes a result with a single
    /// pathless error, and the parsed document is disposed once the private overload returns.
    /// </summary>
    public SchemaValidationResult ValidateSchema(string jsonContent)
    {
        if (!TryParseJson(jsonContent, out var jsonDocument))
        {
            // TryParseJson already logs structured JSON parse diagnostics.
            return new SchemaValidationResult
            {
                IsValid = false,
                Errors = new List<UnifiedValidationError>
                {
                    new()
                    {
                        Message = "Invalid JSON (parse failed).",
                        Path = null,
                        Suggestion = ValidationSuggestionBuilder.BuildSuggestion("Invalid JSON (parse failed).", null)
                    }
                }
            };
        }

        if (jsonDocument != null)
        {
            using (jsonDocument)
            {
                // The raw text goes along so that root-level date errors can be remapped by
                // scanning the document.
                return ValidateSchema(jsonDocument.RootElement, jsonContent);
            }
        }

        return new SchemaValidationResult
        {
            IsValid = false,
            Errors = new List<UnifiedValidationError>
            {
                new()
                {
                    Message = "Invalid JSON (null document).",
                    Path = null,
                    Suggestion = ValidationSuggestionBuilder.BuildSuggestion("Invalid JSON (null document).", null)
                }
            }
        };
    }

    /// <summary>
    /// Schema loading and evaluation happen inside one try, so file, build and unexpected errors
    /// all come back as a single pathless error with IsValid false instead of an exception.
    /// </summary>
    private SchemaValidationResult ValidateSchema(JsonElement rootElement, string? jsonContent = null)
    {
        var result = new SchemaValidationResult();

        try
        {
            var schema = GetSchema(_schemaPath);
            EvaluationResults validationResult;
            try
            {
                // Evaluation can throw when a format check fails to parse a value; only exceptions
                // that IsFormatValidationException accepts trigger the retry, and all others fall
                // through to the outer catches.
                validationResult = schema.Evaluate(rootElement, _cachedEvalOptions);
            }
            catch (Exception ex) when (IsFormatValidationException(ex))
            {
                // Same output format but no enforced format checks, so the retry can still report
                // structural errors such as type or required.
                var fallbackEvalOptions = new EvaluationOptions
                {
                    RequireFormatValidation = false,
                    OutputFormat = OutputFormat.List
                };
                validationResult = schema.Evaluate(rootElement, fallbackEvalOptions);
            }

            result.IsValid = validationResult.IsValid;

            if (!validationResult.IsValid)
            {
                validationResult.ToList(); // all evaluation results
                // jsonContent may be null here; ExtractErrors then skips its root-path remapping
                // and keeps the root path.
                result.Errors = ExtractErrors(validationResult, jsonContent);

                // The whole set is discarded only if every error is both format-like and rooted;
                // one error with a concrete path keeps the result invalid.
                if (ShouldIgnoreFormatErrors(result.Errors))
                {
                    result.IsValid = true;
                    result.Errors.Clear();
                    return result;
                }

                foreach (var error in result.Errors)
                {
                    Trace.TraceInformation("Validation error: {0} at {1}", error.Message, error.Path);
                }
            }
            else
            {
                Trace.TraceInformation("JSON conforms to schema.");
            }
        }
        catch (FileNotFoundException ex)
        {
            // FileNotFoundException derives from IOException, so it has to be caught before the
            // IOException handler to get its own log message.
            _logger.LogError(ex, "Schema file not found: {Path}", _schemaPath);
            result.IsValid = false;
            result.Errors.Add(new UnifiedValidationError
            {
                Message = ex.Message,
                Path = null,
                Suggestion = ValidationSuggestionBuilder.BuildSuggestion(ex.Message, null)
            });
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Schema file I/O error: {Path}", _schemaPath);
            result.IsValid = false;
            result.Errors.Add(new UnifiedValidationError
            {
                Message = ex.Message,
                Path = null,
                Suggestion = ValidationSuggestionBuilder.BuildSuggestion(ex.Message, null)
            });
        }
        catch (JsonSchemaException ex)
        {
            _logger.LogError(ex, "Schema parse/build error: {Path}", _schemaPath);
            result.IsValid = false;
            result.Errors.Add(new UnifiedValidationError
            {
                Message = ex.Message,
                Path = null,
                Suggestion = ValidationSuggestionBuilder.BuildSuggestion(ex.Message, null)
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected schema validation error.");
            result.IsValid = false;
            result.Errors.Add(new UnifiedValidationError
            {
                Message = ex.Message,
                Path = null,
                Suggestion = ValidationSuggestionBuilder.BuildSuggestion(ex.Message, null)
            });
        }

        return result;
    }

    /// <summary>
    /// An empty or null list returns false, so an invalid result from which ExtractErrors dropped
    /// every error stays invalid, with no errors.
    /// </summary>
    private static bool ShouldIgnoreFormatErrors(IList<UnifiedValidationError>? errors)
    {
        if (errors == null || errors.Count == 0)
            return false;

        return errors.All(error =>
            error != null &&
            IsLikelyFormatErrorMessage(error.Message) &&
            IsMissingOrRootPath(error.Path));
    }

    /// <summary>
    /// Treats blank paths and the markers "root", "#", "$" and "/" as pointing at the document
    /// root; "root" is what GetBestInstancePath returns when no path can be found.
    /// </summary>
    private static bool IsMissingOrRootPath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            || path.Equals("root", StringComparison.OrdinalIgnoreCase)
            || path.Equals("#", StringComparison.Ordinal)
            || path.Equals("$", StringComparison.Ordinal)
            || path.Equals("/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The last test matches any message containing "format", so every error from the format
    /// keyword qualifies, because ExtractErrors prefixes messages with "format: ".
    /// </summary>
    private static bool IsLikelyFormatErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return message.Contains("Expected an ASCII digit", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Expected an ascii digit", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Input string was not in a correct format", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Failure to parse", StringComparison.OrdinalIgnoreCase)
               || message.Contains("Failed to parse", StringComparison.OrdinalIgnoreCase)
               || message.Contains("format", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A plain FormatException qualifies, and so does a JsonSchemaException that wraps one or whose
    /// message looks format-related.
    /// </summary>
    private static bool IsFormatValidationException(Exception ex)
    {
        if (ex is FormatException)
            return true;

        if (ex is JsonSchemaException jsonEx)
        {
            if (jsonEx.InnerException is FormatException)
                return true;

            if (IsLikelyFormatErrorMessage(jsonEx.Message))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The file list and newest timestamp are read before taking the lock, so a rebuild is
    /// triggered by a change to the root or to any sibling that looks like a schema.
    /// </summary>
    private static JsonSchema GetSchema(string schemaPath)
    {
        var schemaFiles = GetSchemaFiles(schemaPath);
        var latestWriteTimeUtc = GetLatestWriteTimeUtc(schemaFiles, schemaPath);

        using (_schemaLock.EnterScope())
        {
            if (_schemaCache.TryGetValue(schemaPath, out var cached) && cached.WriteTimeUtc == latestWriteTimeUtc)
                return cached.Schema;

            // A fresh registry on each rebuild, shared by every file parsed below, so schemas from
            // an earlier build are not reused.
            var buildOptions = new BuildOptions
            {
                SchemaRegistry = new SchemaRegistry()
            };

            JsonSchema? resolvedSchema = null;
            foreach (var file in schemaFiles)
            {
                // Only the root file's schema is returned; the others are parsed for their effect
                // on the shared registry.
                var isRootSchema = string.Equals(file, schemaPath, StringComparison.OrdinalIgnoreCase);
                try
                {
                    var schema = JsonSchema.FromText(File.ReadAllText(file), buildOptions);
                    if (isRootSchema)
                        resolvedSchema = schema;
                }
                catch (JsonSchemaException) when (!isRootSchema)
                {
                    // Sibling file is not a complete schema (e.g. it's a fragment) — skip silently
                }
                catch (IOException) when (!isRootSchema)
                {
                    // Same as the JsonSchemaException catch — skip silently
                }
            }

            // Reached only when no listed file matched the root path, which the comparison above
            // decides.
            if (resolvedSchema == null)
            {
                // Fall back to loading just the root file if registry approach didn't work
                resolvedSchema = JsonSchema.FromText(File.ReadAllText(schemaPath), buildOptions);
            }

            _schemaCache[schemaPath] = new SchemaCacheEntry
            {
                Schema = resolvedSchema,
                WriteTimeUtc = latestWriteTimeUtc,
                BuildOptions = buildOptions
            };

            return resolvedSchema;
        }
    }

    /// <summary>
    /// The root path is always in the returned list, so GetSchema always has the root file to build
    /// from.
    /// </summary>
    private static List<string> GetSchemaFiles(string schemaPath)
    {
        // Find all .json files co-located with the schema file in the same directory.
        // This enables $ref cross-references to sibling schema files (e.g. oci.json)
        // to be resolved without hardcoding every sibling name.
        var result = new List<string>();

        var dir = Path.GetDirectoryName(schemaPath);
        // Path.GetDirectoryName returns an empty string for a bare file name such as
        // "resume.json", so such a path, or a missing directory, yields only the root.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            result.Add(schemaPath);
            return result;
        }

        try
        {
            // TopDirectoryOnly: schema files in subfolders are not found or registered.
            var files = Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                if (string.Equals(file, schemaPath, StringComparison.OrdinalIgnoreCase) ||
                    LooksLikeSchemaFile(file))
                {
                    result.Add(file);
                }
            }
        }
        catch
        {
            result.Add(schemaPath);
        }

        // Guards against the listing spelling the root path differently from schemaPath, so the
        // root is still added.
        if (!result.Any(f => string.Equals(f, schemaPath, StringComparison.OrdinalIgnoreCase)))
            result.Add(schemaPath);

        return result;
    }

    /// <summary>
    /// A plain text test: the quoted key "$schema" or "$id" anywhere in the file, even inside a
    /// string value, counts; unreadable files return false.
    /// </summary>
    private static bool LooksLikeSchemaFile(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            return content.Contains("\"$schema\"", StringComparison.OrdinalIgnoreCase) ||
                   content.Contains("\"$id\"", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the root's timestamp is read outside the try, so an exception from it reaches
    /// GetSchema's caller; failures on sibling files are ignored.
    /// </summary>
    private static DateTime GetLatestWriteTimeUtc(IEnumerable<string> files, string rootSchemaPath)
    {
        var latest = File.GetLastWriteTimeUtc(rootSchemaPath);
        foreach (var file in files)
        {
            try
            {
                var current = File.GetLastWriteTimeUtc(file);
                if (current > latest)
                    latest = current;
            }
            catch
            {
                // Ignore errors for individual file timestamps
            }
        }

        return latest;
    }

    /// <summary>
    /// Depth-first over the evaluation tree, so errors come out parent first, then each detail in
    /// order; an error may be dropped when its root path cannot be remapped.
    /// </summary>
    private static List<UnifiedValidationError> ExtractErrors(EvaluationResults results, string? jsonContent)
    {
        var errors = new List<UnifiedValidationError>();

        // Also matches "Input string was not in a correct format" and "Failure to pase", which
        // TryRemapRootPathForFormatError does not check, so such messages reach the fallback
        // branch below.
        static bool IsLikelyDateFormatMessage(string message)
        {
            return message.Contains("Expected an ascii digit", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("Expected an ASCII digit", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("Failed to parse", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("Failure to parse", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("Failure to pase", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("Input string was not in a correct format", StringComparison.OrdinalIgnoreCase);
        }

        void Traverse(EvaluationResults node)
        {
            // Current-level errors
            if (node.Errors != null)
            {
                foreach (var kv in node.Errors)
                {
                    // kv.Key = keyword, kv.Value = human message
                    var message = string.IsNullOrWhiteSpace(kv.Key) ? kv.Value : kv.Key + ": " + kv.Value;
                    // GetBestInstancePath never returns null, so the string comparisons below are
                    // safe to call.
                    var path = GetBestInstancePath(node);

                    // Some builders report date-format failures at schema root ("#").
                    // Try to remap these to the first invalid date field in the document.
                    if (!string.IsNullOrWhiteSpace(jsonContent) &&
                        (path.Equals("root", StringComparison.OrdinalIgnoreCase) ||
                         path.Equals("#", StringComparison.Ordinal) ||
                         path.Equals("$", StringComparison.Ordinal) ||
                         path.Equals("/", StringComparison.Ordinal)))
                    {
                        // Succeeds only for "Expected an ascii digit" or "Failed to parse"
                        // messages, and only when the document has at least one invalid date
                        // field.
                        var derivedPath = TryRemapRootPathForFormatError(message, jsonContent!);
                        if (!string.IsNullOrWhiteSpace(derivedPath))
                        {
                            path = derivedPath!;
                        }
                        else if (IsLikelyDateFormatMessage(message))
                        {
                            // When a date-like message at the root has no invalid date field to
                            // point at, the error is skipped, so an invalid result can end up with
                            // fewer errors, or none.
                            var fallbackPaths = FindInvalidDatePaths(jsonContent!);
                            if (fallbackPaths.Count == 0)
                                continue;

                            path = fallbackPaths[0];
                        }
                    }

                    errors.Add(new UnifiedValidationError
                    {
                        Message = message,
                        Path = path,
                        Suggestion = ValidationSuggestionBuilder.BuildSuggestion(message, path)
                    });
                }
            }

            // Nested results (details of e.g. anyOf/allOf)
            if (node.Details != null)
            {
                foreach (var d in node.Details)
                    Traverse(d);
            }
        }

        Traverse(results);
        return errors;
    }

    /// <summary>
    /// Tries, in order: the node's own instance location, a path derived from its evaluation path,
    /// the nearest ancestor with a non-root instance location, a path derived from the schema
    /// location fragment, and finally "root".
    /// </summary>
    private static string GetBestInstancePath(EvaluationResults results)
    {
        var instanceLocation = results.InstanceLocation.ToString();
        if (!string.IsNullOrWhiteSpace(instanceLocation) &&
            !instanceLocation.Equals("#", StringComparison.Ordinal) &&
            !instanceLocation.Equals("$", StringComparison.Ordinal) &&
            !instanceLocation.Equals("/", StringComparison.Ordinal))
        {
            return instanceLocation;
        }

        var derivedFromEvaluationPath = TryDeriveInstancePathFromEvaluationPath(results.EvaluationPath.ToString());
        if (!string.IsNullOrWhiteSpace(derivedFromEvaluationPath))
            return derivedFromEvaluationPath!;

        // Fallback for root-level keyword failures (e.g. "# -> Expected an ascii digit")
        // where deep detail nodes carry the concrete instance location.
        var current = results.Parent;
        while (current != null)
        {
            var parentInstance = current.InstanceLocation.ToString();
            if (!string.IsNullOrWhiteSpace(parentInstance) &&
                !parentInstance.Equals("#", StringComparison.Ordinal) &&
                !parentInstance.Equals("$", StringComparison.Ordinal) &&
                !parentInstance.Equals("/", StringComparison.Ordinal))
            {
                return parentInstance;
            }

            current = current.Parent;
        }

        var fromSchemaLocation = TryDeriveInstancePathFromSchemaLocation(results.SchemaLocation.ToString());
        if (!string.IsNullOrWhiteSpace(fromSchemaLocation))
            return fromSchemaLocation!;

        return "root";
    }

    /// <summary>
    /// Keeps only property names from a schema path; for example
    /// "#/properties/basics/properties/email/format" becomes "#/basics/email", and
    /// "#/allOf/0/required" has no property names and gives null.
    /// </summary>
    private static string? TryDeriveInstancePathFromEvaluationPath(string? evaluationPath)
    {
        if (string.IsNullOrWhiteSpace(evaluationPath))
            return null;

        var path = evaluationPath!.Trim();
        if (path.StartsWith("#/", StringComparison.Ordinal))
            path = path[2..];
        else if (path.StartsWith('/'))
            path = path[1..];

        if (string.IsNullOrWhiteSpace(path))
            return null;

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var instanceSegments = new List<string>();

        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];

            // Property names in schema evaluation come as .../properties/<field>/<keyword>
            // so preserve the field segment and skip unrelated structural keywords.
            if (segment.Equals("properties", StringComparison.OrdinalIgnoreCase)
                && i + 1 < segments.Length)
            {
                // Taking the next segment as the property name means a property literally called
                // "items" or "format" is still kept as a name.
                var propertyName = segments[++i];
                if (!string.IsNullOrWhiteSpace(propertyName))
                    instanceSegments.Add(propertyName);
                continue;
            }

            // Array positions are not in schema paths, so
            // "#/properties/work/items/properties/startDate" gives "#/work/startDate", without an
            // index.
            if (segment.Equals("items", StringComparison.OrdinalIgnoreCase))
                continue;

            if (segment.Equals("$defs", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("definitions", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the definition name as well, so "#/$defs/date/format" adds nothing.
                if (i + 1 < segments.Length)
                    i++;
                continue;
            }

            if (IsSchemaKeyword(segment))
                continue;

            // We intentionally skip unknown segments to avoid leaking schema internals.
        }

        if (instanceSegments.Count == 0)
            return null;

        return "#/" + string.Join("/", instanceSegments);
    }

    /// <summary>
    /// Uses only the part from the first "#"; for example "schema.json#/properties/basics/type"
    /// gives "#/basics", and a location without "#" gives null.
    /// </summary>
    private static string? TryDeriveInstancePathFromSchemaLocation(string? schemaLocation)
    {
        if (string.IsNullOrWhiteSpace(schemaLocation))
            return null;

        var hashIndex = schemaLocation!.IndexOf('#', StringComparison.Ordinal);
        if (hashIndex < 0)
            return null;

        var fragment = schemaLocation[hashIndex..];
        if (string.IsNullOrWhiteSpace(fragment))
            return null;

        return TryDeriveInstancePathFromEvaluationPath(fragment);
    }

    private static bool IsSchemaKeyword(string segment)
    {
        if (segment.Equals("allOf", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("anyOf", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("oneOf", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("not", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("if", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("then", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("else", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("format", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("type", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("pattern", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("minLength", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("maxLength", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("minimum", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("maximum", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("required", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first invalid date path in document order, or null for other messages or when
    /// every date field is valid.
    /// </summary>
    private static string? TryRemapRootPathForFormatError(string message, string jsonContent)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var isDateFormatMessage = message.IndexOf("Expected an ascii digit", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("Failed to parse", StringComparison.OrdinalIgnoreCase) >= 0;

        if (!isDateFormatMessage)
        {
            return null;
        }

        var paths = FindInvalidDatePaths(jsonContent);
        if (paths.Count == 0)
        {
            return null;
        }

        return paths[0];
    }

    /// <summary>
    /// A parse failure returns an empty list rather than throwing, so callers cannot tell bad JSON
    /// from a document with no bad dates.
    /// </summary>
    private static List<string> FindInvalidDatePaths(string jsonContent)
    {
        var result = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(jsonContent);
            WalkElement(doc.RootElement, new List<string>(), result);
        }
        catch
        {
            return result;
        }

        return result;
    }

    /// <summary>
    /// One path list is shared down the recursion: each segment is pushed before visiting a child
    /// and popped after, so at any moment it holds the pointer to the current element.
    /// </summary>
    private static void WalkElement(JsonElement element, List<string> path, List<string> results)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    path.Add(EscapeJsonPointer(property.Name));
                    // Only string values under a date-like name are checked; a date-like name with
                    // an object or array value is descended into instead.
                    if (property.Value.ValueKind == JsonValueKind.String
                        && IsLikelyDateField(property.Name))
                    {
                        var valueText = property.Value.GetString() ?? string.Empty;
                        if (!IsValidIsoDate(valueText))
                        {
                            // For example {"work":[{"startDate":"2020-13"}]} records
                            // "#/work/0/startDate", since month 13 fails IsValidIsoDate.
                            results.Add("#/" + string.Join("/", path));
                        }
                    }
                    else
                    {
                        WalkElement(property.Value, path, results);
                    }

                    path.RemoveAt(path.Count - 1);
                }

                break;

            // Array items are reached only through a property, so bare strings in an array are
            // never checked as dates.
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    path.Add(index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    WalkElement(item, path, results);
                    path.RemoveAt(path.Count - 1);
                    index++;
                }

                break;
        }
    }

    /// <summary>
    /// A case-insensitive suffix test: "startDate", "date" and also "candidate" all match.
    /// </summary>
    private static bool IsLikelyDateField(string name)
    {
        return name.EndsWith("date", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "YYYY", "YYYY-MM" and "YYYY-MM-DD" with years 1000 to 2999; empty values fail, so an
    /// empty date field is reported as invalid.
    /// </summary>
    private static bool IsValidIsoDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Only these three lengths can be valid; for example "2020-1" (length 6) and
        // "2020-01-01T00:00" both fail here.
        if (value.Length != 4 && value.Length != 7 && value.Length != 10)
            return false;

        if (value[0] < '1' || value[0] > '2')
            return false;

        for (var i = 0; i < value.Length; i++)
        {
            // Indexes 4 and 7 must be hyphens; for a 4-character value the loop never reaches
            // them, and for a 7-character value it never reaches index 7.
            if (i == 4 || i == 7)
            {
                if (value[i] != '-')
                    return false;
                continue;
            }

            if (value[i] < '0' || value[i] > '9')
                return false;
        }

        if (value.Length == 4)
            return true;

        if (!int.TryParse(value.AsSpan(5, 2), System.Globalization.CultureInfo.InvariantCulture, out var month)
            || month < 1
            || month > 12)
        {
            return false;
        }

        if (value.Length == 7)
            return true;

        if (!int.TryParse(value.AsSpan(8, 2), System.Globalization.CultureInfo.InvariantCulture, out var day)
            || day < 1
            || day > 31)
        {
            return false;
        }

        // The day range check above is loose, so this final parse rejects dates that do not exist,
        // such as "2023-02-30".
        return DateOnly.TryParseExact(
            value,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out _);
    }

    /// <summary>
    /// Escaping "~" before "/" follows JSON Pointer rules: "a/b" becomes "a~1b", whereas the
    /// reverse order would turn it into "a~01b".
    /// </summary>
    private static string EscapeJsonPointer(string segment)
    {
        return segment
            .Replace("~", "~0")
            .Replace("/", "~1");
    }

    /// <summary>
    /// Checks whether the data string is a valid JSON.
    /// </summary>
    /// <returns>True if the string is valid JSON, otherwise false.</returns>
    public bool ValidateJson(string jsonContent)
    {
        // The parsed document is not needed here, so it is disposed straight away.
        var valid = TryParseJson(jsonContent, out var doc);
        doc?.Dispose();
        return valid;
    }
    
    /// <summary>
    /// On success the caller owns the returned document and must dispose it; every failure,
    /// including null input, is logged and returns false with doc set to null.
    /// </summary>
    private bool TryParseJson(string jsonContent, out JsonDocument? doc)
    {
        try
        {
            doc = JsonDocument.Parse(jsonContent);
            return true;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "JSON validation error: {Message}", jsonEx.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during JSON validation: {Message}", ex.Message);
        }

        doc = null; // Initialize the out variable in all code paths where JSON parsing fails
        return false;
    }

    public static string NormalizeJson(string jsonContent)
    {
        // Exceptions from the helper propagate; ValidateAndReportJson catches them and falls back
        // to the raw text.
        return JsonNormalizationHelper.NormalizeJson(jsonContent);
    }

    /// <summary>
    /// Finds the first date JSON-pointer path with an invalid (non ISO-8601) value.
    /// </summary>
    public static string? TryFindFirstInvalidDatePath(string jsonContent)
    {
        // Uses the same document-order scan as the root-path remapping, so it returns the path
        // that remapping would pick, or null when every date field is valid or the text does not
        // parse.
        var paths = FindInvalidDatePaths(jsonContent);
        return paths.Count > 0 ? paths[0] : null;
    }
}
