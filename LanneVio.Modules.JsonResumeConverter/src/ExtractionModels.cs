/*
 * Holds language rules, a record pairing a rule with its Regex, and date flags that by default
 * allow months but not days.
 */
using System.Text.RegularExpressions;

namespace LanneVio.Modules.JsonResumeConverter;

public sealed record LanguageRule(string Pattern, string Name, string? Fluency, bool? Native);

public sealed record LanguageRuleCompiled(LanguageRule Rule, Regex Rx);

public sealed record DateNormalizeRule(bool AllowDay = false, bool AllowMonth = true);
