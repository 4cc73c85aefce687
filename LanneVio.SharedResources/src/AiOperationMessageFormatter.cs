/*
 * Builds user-facing text and JSON metadata for AI operations. Error codes are trimmed by
 * NormalizeErrorCode and mapped to localized Resource1 messages, titles get a mode label, and
 * generated output is marked with a text notice or meta keys. The methods are static and share no
 * mutable state, so call order does not matter.
 */
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanneVio.SharedResources;

public static class AiOperationMessageFormatter
{
	/// <summary>
	/// Key names written into the meta object by TryAddGeneratedContentMetadata.
	/// </summary>
	private const string _aiGeneratedMetaKey   = "lannevioGeneratedWithAi";
	private const string _aiGeneratedByMetaKey = "lannevioGeneratedBy";

	public static string FormatFailure(string? errorCode, string genericFailureFormat)
	{
		// Matching uses the trimmed code, but the default branch formats the code as passed, so "
		// disabled " gets the specific message while "timeout" goes into genericFailureFormat;
		// null becomes the unknown-error text.
		return NormalizeErrorCode(errorCode) switch
		{
			"disabled"             => Resource1.AiShared_Error_Disabled,
			"missing-api-key"      => Resource1.AiShared_Error_MissingApiKey,
			"unsupported-provider" => Resource1.AiShared_Error_UnsupportedProvider,
			_ => string.Format(System.Globalization.CultureInfo.CurrentCulture, genericFailureFormat, errorCode ?? Resource1.Msg_UnknownError)
		};
	}

	public static string FormatFallbackNotice(string? errorCode)
	{
		return NormalizeErrorCode(errorCode) switch
		{
			"disabled"             => Resource1.AiShared_Fallback_Disabled,
			"missing-api-key"      => Resource1.AiShared_Fallback_MissingApiKey,
			"unsupported-provider" => Resource1.AiShared_Fallback_UnsupportedProvider,
			_                      => Resource1.AiShared_Fallback_Generic
		};
	}

	public static string FormatOutputTitle(string baseTitle, bool usedAi, bool usedFallback)
	{
		// When both flags are true, the AI-used label wins.
		if (usedAi)
		{
			return string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource1.AiShared_Status_TitleModeFormat, baseTitle, Resource1.AiShared_Status_AiUsed);
		}

		if (usedFallback)
		{
			return string.Format(System.Globalization.CultureInfo.CurrentCulture, Resource1.AiShared_Status_TitleModeFormat, baseTitle, Resource1.AiShared_Status_LocalFallback);
		}

		return baseTitle;
	}

	/// <summary>
	/// Front-loads the generated-content notice at the start of the given content string.
	/// Safe to call multiple times — only prepends once if the notice is already present.
	/// </summary>
	public static string PrependGeneratedContentNotice(string? content)
	{
		string trimmedContent = content?.Trim() ?? string.Empty;

		if (string.IsNullOrWhiteSpace(trimmedContent))
			return trimmedContent;

		string notice = Resource1.AiShared_GeneratedContentNotice.Trim();

		// Checking every listed culture case-insensitively stops content that already begins with
		// a notice in another language from getting a second one.
		if (GetGeneratedContentNotices().Any(existingNotice =>
			trimmedContent.StartsWith(existingNotice, StringComparison.CurrentCultureIgnoreCase)))
		{
			return trimmedContent;
		}

		// Notice, blank line, then the trimmed content.
		return notice + Environment.NewLine + Environment.NewLine + trimmedContent;
	}

	/// <summary>
	/// Attempts to inject <c>lannevioGeneratedWithAi: true</c> and, when not already set,
	/// <c>lannevioGeneratedBy: LanneVio</c> into the <c>meta</c> object of a merge result JSON,
	/// then returns the updated JSON string.
	/// If the JSON cannot be parsed, the original string is returned unchanged.
	/// </summary>
	public static string TryAddGeneratedContentMetadata(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return json;

		try
		{
			var root = JsonNode.Parse(json) as JsonObject;

			// Arrays and primitives are not JsonObject, and the literal null parses to null; all
			// of these are returned as given.
			if (root is null)
				return json;

			// Ensure "meta" object exists
			if (root["meta"] is null)
			{
				root["meta"] = new JsonObject();
			}
			else if (root["meta"] is not JsonObject)
			{
				return json;
			}

			var meta = (JsonObject)root["meta"]!;

			// The flag is always overwritten, while ??= keeps an existing non-null name;
			// {"meta":{"lannevioGeneratedBy":"X"}} keeps "X" and gains the flag.
			meta[_aiGeneratedMetaKey]           = true;
			meta[_aiGeneratedByMetaKey] ??= "LanneVio";

			// Re-serializing can change spacing and escapes even when only keys were added.
			return root.ToJsonString(new JsonSerializerOptions
			{
				WriteIndented = true,
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
			});
		}
		catch
		{
			// Non-JSON content passed in — return unchanged
			return json;
		}
	}

	private static string? NormalizeErrorCode(string? errorCode)
	{
		return string.IsNullOrWhiteSpace(errorCode) ? null : errorCode.Trim();
	}

	private static string[] GetGeneratedContentNotices()
	{
		// Current culture, invariant culture and seven named cultures, trimmed; blanks are dropped
		// and case-insensitive duplicates removed, keeping the first.
		return new[]
		{
			Resource1.AiShared_GeneratedContentNotice.Trim(),
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("nb"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("en"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("de"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("sv"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("da"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("uk"))?.Trim() ?? string.Empty,
			Resource1.ResourceManager.GetString("AiShared_GeneratedContentNotice", new System.Globalization.CultureInfo("pl"))?.Trim() ?? string.Empty
		}
		.Where(notice => !string.IsNullOrWhiteSpace(notice))
		.Distinct(StringComparer.CurrentCultureIgnoreCase)
		.ToArray();
	}
}
