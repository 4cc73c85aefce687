/*
 * Evaluates a small expression language against JSON nodes, and `Eval` picks the form from the
 * leading function name. Each function form is unwrapped by `Inside`. Its arguments are split by
 * `SplitTopLevelArgs` or `FindCommaOutsideQuotes`, which skip commas inside quotes or nested
 * parentheses, and are then resolved by `ResolveArg`, `ExpandToSequence` or `EvaluateCondition`.
 * Paths starting with `$` are normalized to dotted form and walked by `Walk`, trying the context
 * node first and falling back to the root when that lookup yields null. No state is kept between
 * calls, since every helper is static.
 */
namespace LanneVio.Shared;

using global::System.Globalization;
using global::System.Text.Json;
using global::System.Text.Json.Nodes;

using LanneVio.Abstractions;

/// <summary>
/// A small, dependency-free evaluator for a subset of path expressions over JSON nodes.
/// </summary>
/// <remarks>
/// <para>
/// Supported subset:
/// simple accessors <c>$.a.b[0]</c>, and wrapped forms: <c>split(x, ',', 1)</c>,
/// <c>join(x[*].displayName, ', ')</c>, <c>coalesce(x, default)</c>,
/// <c>formatDate(x, 'yyyy-MM')</c>, <c>firstWhere(x[*], cond)</c> where
/// <c>cond</c> supports <c>==</c> and <c>~=</c> (case-insensitive contains).
/// </para>
/// </remarks>
public sealed class SimpleExprEngine : IExprEngine
{
    /// <summary>
    /// The prefixes are tested in a fixed order and the first match decides. Only the start of the
    /// whole expression is checked, so an argument such as `split(...)` inside `coalesce` is
    /// resolved by `ResolveArg` as a path or literal, not evaluated again as a function.
    /// </summary>
    public JsonNode? Eval(string expr, JsonNode root, JsonNode? ctx = null)
    {
        // Blank input returns a C# null rather than a JSON value.
        if (string.IsNullOrWhiteSpace(expr)) return null;
        expr = expr.Trim();

        if (expr.StartsWith("split(", StringComparison.Ordinal))
        {
            var (s, sep, idx) = ParseSplit(expr, root, ctx);
            var parts = s.Split(sep);
            // A negative index counts from the end. For "a,b,c" with `,`, index -1 gives 2 and so
            // "c". An index of 3 or -4 falls outside the parts, and a null string is passed to
            // `JsonValue.Create` instead.
            var i = idx < 0 ? parts.Length + idx : idx;
            return i >= 0 && i < parts.Length ? JsonValue.Create(parts[i]) : JsonValue.Create((string?)null);
        }

        if (expr.StartsWith("join(", StringComparison.Ordinal))
        {
            var (seq, glue) = ParseJoin(expr, root, ctx);
            // A null element becomes an empty string, a string value its raw text, and anything
            // else its JSON text. For example ["a", 1, null] joined with ", " gives "a, 1, ".
            var strs = seq.Select(x => x is null ? string.Empty : x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x.ToJsonString());
            return JsonValue.Create(string.Join(glue, strs));
        }

        if (expr.StartsWith("coalesce(", StringComparison.Ordinal))
        {
            var (value, fallback) = ParseCoalesce(expr, root, ctx);
            // Whitespace-only strings count as missing, so `coalesce('  ', 'x')` returns "x".
            return IsNullish(value) ? fallback : value;
        }

        if (expr.StartsWith("formatDate(", StringComparison.Ordinal))
        {
            var (node, fmt) = ParseFormatDate(expr, root, ctx);
            var s = node is null ? null : AsString(node);
            // The current culture is tried before the invariant one, and AssumeLocal reads strings
            // without an offset as local time. The output always uses invariant formatting, and
            // missing or unparsable input yields a null string.
            if (s is not null && (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var dt) ||
                                  DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt)))
            {
                return JsonValue.Create(dt.ToString(fmt, CultureInfo.InvariantCulture));
            }
            return JsonValue.Create((string?)null);
        }

        if (expr.StartsWith("firstWhere(", StringComparison.Ordinal))
        {
            // syntax runs to the last close paren, optionally followed by a .trailing.path
            var (core, trailing) = SplitTrailingAccessor(expr);
            var node = EvalFirstWhere(core, root, ctx);
            // A trailing path is walked from the matched element, so `firstWhere($.users[*], role
            // == 'admin').name` returns that user's name.
            if (node is null) return null;
            if (!string.IsNullOrEmpty(trailing))
            {
                return SelectNode(node, trailing);
            }

            return node;
        }

        if (expr.StartsWith('$'))
        {
            // The context is searched first and the root only when that finds nothing; with no
            // context, the root is simply searched twice.
            return SelectNode(ctx ?? root, expr) ?? SelectNode(root, expr);
        }

        // Anything else is a literal, with one matching pair of surrounding quotes removed.
        return JsonValue.Create(TrimQuotes(expr));
    }

    private static (string text, string sep, int idx) ParseSplit(string expr, JsonNode root, JsonNode? ctx)
    {
        // Arguments beyond the third are ignored. Missing ones are padded as empty strings, so a
        // missing index makes `int.Parse` throw a FormatException.
        var inside = Inside(expr);
        var args = SplitTopLevelArgs(inside, 3);
        // A missing node becomes empty text, and splitting that yields a single empty part.
        var text = ResolveArg(args[0], root, ctx)?.ToString() ?? string.Empty;
        var sep = TrimQuotes(args[1]);
        var idx = int.Parse(args[2], CultureInfo.InvariantCulture);
        return (text, sep, idx);
    }

    private static (IEnumerable<JsonNode?> seq, string glue) ParseJoin(string expr, JsonNode root, JsonNode? ctx)
    {
        var inside = Inside(expr);
        var args = SplitTopLevelArgs(inside, 2);
        var glue = TrimQuotes(args[1]);
        // For a `[*].field` path the sequence is built lazily by a Select over the array.
        return (ExpandToSequence(args[0], root, ctx), glue);
    }

    private static (JsonNode? value, JsonNode? fallback) ParseCoalesce(string expr, JsonNode root, JsonNode? ctx)
    {
        var inside = Inside(expr);
        var args = SplitTopLevelArgs(inside, 2);
        var value = ResolveArg(args[0], root, ctx);
        var fallback = ResolveArg(args[1], root, ctx);
        return (value, fallback);
    }

    private static (JsonNode? node, string fmt) ParseFormatDate(string expr, JsonNode root, JsonNode? ctx)
    {
        var inside = Inside(expr);
        var args = SplitTopLevelArgs(inside, 2);
        var node = ResolveArg(args[0], root, ctx);
        var fmt = TrimQuotes(args[1]);
        return (node, fmt);
    }

    private static JsonNode? EvalFirstWhere(string exprCore, JsonNode root, JsonNode? ctx)
    {
        // firstWhere(<seq>, <cond>)
        var inside = Inside(exprCore);
        // Only the first top-level comma separates the two parts, so any further commas stay in
        // the condition.
        var comma = FindCommaOutsideQuotes(inside);
        if (comma < 0) return null;

        var seqRaw = inside.Substring(0, comma).Trim();
        var condRaw = inside.Substring(comma + 1).Trim();

        foreach (var it in ExpandToSequence(seqRaw, root, ctx))
        {
            // Null entries, such as elements lacking the projected field, are skipped rather than
            // tested.
            if (it is null) continue;
            if (EvaluateCondition(condRaw, it)) return it;
        }
        return null;
    }

    private static bool EvaluateCondition(string condRaw, JsonNode it)
    {
        // Forms: path == 'value' OR path ~= 'value'
        var t = condRaw.Trim();
        string? op;
        // `~=` is checked before `==`, so a condition containing both is treated as a contains
        // test.
        if (t.Contains("~=", StringComparison.Ordinal))
        {
            op = "~=";
        }
        else if (t.Contains("==", StringComparison.Ordinal))
        {
            op = "==";
        }
        else
        {
            return false;
        }

        // Splitting stops at the first operator, so the right-hand value may itself contain the
        // operator text.
        var bits = t.Split(new[] { op }, 2, StringSplitOptions.None);
        if (bits.Length != 2) return false;

        var leftPath = bits[0].Trim();
        var rightRaw = TrimQuotes(bits[1].Trim());

        // The left path is resolved relative to the element. For {"role":"Admin"}, `role ==
        // 'admin'` compares "Admin" with "admin" and matches; a missing property becomes empty
        // text, so `== ''` matches it.
        var leftNode = SelectNode(it, leftPath);
        var leftText = AsString(leftNode);

        if (op == "~=")
        {
            return leftText.Contains(rightRaw, StringComparison.OrdinalIgnoreCase);
        }

        // `==` ignores case as well, just like `~=`.
        return string.Equals(leftText, rightRaw, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<JsonNode?> ExpandToSequence(string arg, JsonNode root, JsonNode? ctx)
    {
        var a = arg.Trim();
        if (a.StartsWith('$'))
        {
            a = NormalizePath(a);
            // path ending in [*]
            if (a.EndsWith("[*]", StringComparison.Ordinal))
            {
                // `$.users[*]` normalizes to `users[*]`, and the base path `users` must resolve to
                // an array.
                var basePath = a[..^3];
                // If the context lookup is not an array, the root is tried; if neither works, the
                // result is an empty sequence.
                var arr = Walk(ctx ?? root, basePath) as JsonArray ?? Walk(root, basePath) as JsonArray;
                return arr ?? Enumerable.Empty<JsonNode?>();
            }
            var wildcardIndex = a.IndexOf("[*].", StringComparison.Ordinal);
            if (wildcardIndex >= 0)
            {
                var basePath = a[..wildcardIndex];
                // For `$.users[*].name` the base is `users` and the rest is `name`. Elements
                // lacking `name` contribute null entries, which `join` renders as empty and
                // `firstWhere` skips.
                var rest = a[(wildcardIndex + 4)..];  // strip "[*]."
                var arr = (Walk(ctx ?? root, basePath) as JsonArray) ?? (Walk(root, basePath) as JsonArray);
                return arr?.Select(el => Walk(el, rest)) ?? Enumerable.Empty<JsonNode?>();
            }
            // single scalar
            return new[] { Walk(ctx ?? root, a) ?? Walk(root, a) };
        }
        // literal, e.g. 'ALL;MANUAL' -> single value
        return new[] { JsonValue.Create(TrimQuotes(a)) };
    }

    private static JsonNode? SelectNode(JsonNode root, string path)
    {
        // The path is normalized and then walked directly on the given node, which may be an array
        // element rather than the document root.
        if (string.IsNullOrWhiteSpace(path)) return null;
        var p = path.Trim();
        // Normalize: "$.profile.name" -> "profile.name"; "." -> "" (whole node)
        p = NormalizePath(p);
        // do not reject ctx fragments without a root marker — callers pass already-resolved nodes
        return Walk(root, p);
    }

    /// <summary>
    /// Convert a tiny subset of JSONPath-style paths into dot-separated ones:
    /// <c>$</c> / <c>.</c> -> "" (root), <c>$.a.b[0]</c> -> <c>a.b[0]</c>, <c>$.profile</c> -> <c>profile</c>.
    /// </summary>
    private static string NormalizePath(string path)
    {
        var p = path.Trim();
        // The order of checks matters: `$.` is stripped before a bare `.` or `$`, so `$.a` gives
        // `a` and `$[0]` gives `[0]`.
        if (p == "$" || p == ".") return string.Empty;
        if (p.StartsWith("$.", StringComparison.Ordinal)) return p[2..];
        if (p.StartsWith('.')) return p[1..];
        if (p.StartsWith('$')) return p[1..];
        return p;
    }

    private static JsonNode? Walk(JsonNode? node, string dotPath)
    {
        // An empty path returns the starting node itself.
        if (string.IsNullOrEmpty(dotPath)) return node;

        // Empty and blank segments are dropped, so "a..b" walks the same as "a.b", and a bracketed
        // index "a[0]" the same as "a.0". Inside an array, a segment must be a whole in-range
        // integer index.
        var bits = dotPath.Split('.', '[', ']').Select(b => b.Trim()).Where(b => b.Length > 0);
        // For example `a.b[1]` walks the segments a, b and 1. Stepping into a scalar or a JSON
        // null, or meeting a missing key or an unusable index, ends the walk with null.
        var cur = node;
        foreach (var b in bits)
        {
            switch (cur)
            {
                case JsonObject o:
                    if (!o.TryGetPropertyValue(b, out var child)) return null;
                    cur = child;
                    break;
                case JsonArray a:
                    if (!int.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return null;
                    if (i < 0 || i >= a.Count) return null;
                    cur = a[i];
                    break;
                default:
                    return null;
            }
        }
        return cur;
    }

    /// <summary>
    /// Numbers, booleans, objects, arrays and non-blank strings are not nullish; only null and
    /// empty or whitespace strings are.
    /// </summary>
    private static bool IsNullish(JsonNode? n) =>
        n is null || (n is JsonValue v && v.TryGetValue<string?>(out var s) && string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Non-string values render as JSON text, for example the number 5 as "5" and true as "true".
    /// </summary>
    private static string AsString(JsonNode? n) =>
        n switch
        {
            null => string.Empty,
            JsonValue v when v.TryGetValue<string?>(out var s) => s ?? string.Empty,
            _ => n!.ToJsonString()
        };

    /// <summary>
    /// The span runs from the first `(` to the last `)`, so nested calls stay intact and any text
    /// after the last `)` is dropped.
    /// </summary>
    private static string Inside(string fnCall)
    {
        var openIndex = fnCall.IndexOf('(');
        var closeIndex = fnCall.LastIndexOf(')');
        if (openIndex < 0 || closeIndex <= openIndex) return string.Empty;
        return fnCall.Substring(openIndex + 1, closeIndex - openIndex - 1);
    }

    private static string TrimQuotes(string s)
    {
        s = s.Trim();
        // Only one matching pair of outer quotes is removed, and inner quotes are kept.
        if (s.Length >= 2 && ((s[0] == '\'' && s[^1] == '\'') || (s[0] == '"' && s[^1] == '"')))
        {
            return s[1..^1];
        }
        return s;
    }

    private static (string core, string trailing) SplitTrailingAccessor(string expr)
    {
        var closeIndex = expr.LastIndexOf(')');
        // For "firstWhere(a, b).name" this gives the core "firstWhere(a, b)" and the trailing path
        // "name". Text after `)` that does not start with `.` stays in the core, where `Inside`
        // ignores it.
        if (closeIndex < 0 || closeIndex + 1 >= expr.Length) return (expr, string.Empty);
        if (expr[closeIndex + 1] != '.') return (expr, string.Empty);
        var trailing = expr[(closeIndex + 2)..].Trim();
        return (expr[..(closeIndex + 1)], trailing);
    }

    /// <summary>
    /// Quote characters are kept in each piece so that `ResolveArg` and `TrimQuotes` can still tell
    /// literals from paths. Callers index up to `expectedMin - 1` without checking, which the
    /// padding below allows.
    /// </summary>
    private static string[] SplitTopLevelArgs(string s, int expectedMin)
    {
        var res = new List<string>();
        var cur = new List<char>();
        var depth = 0;
        var inQuote = false;
        var quote = '\0';
        foreach (var ch in s)
        {
            if (inQuote)
            {
                cur.Add(ch);
                // Only the character that opened the quote closes it, so a `'` inside "..." is
                // plain text.
                if (ch == quote) inQuote = false;
                continue;
            }

            if (ch == '\'' || ch == '"')
            {
                inQuote = true;
                quote = ch;
                cur.Add(ch);
                continue;
            }

            if (ch == '(') { depth++; cur.Add(ch); continue; }
            if (ch == ')') { depth--; cur.Add(ch); continue; }
            if (ch == ',' && depth == 0)
            {
                res.Add(new string(cur.ToArray()).Trim());
                cur.Clear();
                continue;
            }
            cur.Add(ch);
        }
        // A trailing comma adds no empty piece here, but the padding may still add one.
        if (cur.Count > 0) res.Add(new string(cur.ToArray()).Trim());
        while (res.Count < expectedMin) res.Add(string.Empty);
        return res.ToArray();
    }

    /// <summary>
    /// The scanning rules match `SplitTopLevelArgs`, but this returns the position of the first
    /// top-level comma, or -1 if there is none.
    /// </summary>
    private static int FindCommaOutsideQuotes(string s)
    {
        var depth = 0;
        var inQuote = false;
        var quote = '\0';
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (inQuote)
            {
                if (ch == quote) inQuote = false;
                continue;
            }
            if (ch == '\'' || ch == '"')
            {
                inQuote = true;
                quote = ch;
                continue;
            }
            if (ch == '(') { depth++; continue; }
            if (ch == ')') { depth--; continue; }
            if (ch == ',' && depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// The order of checks decides the type: path, quoted string, boolean, number, the null
    /// keyword, and otherwise the bare text as a string. For example `42` becomes the double 42 and
    /// `True` a boolean.
    /// </summary>
    private static JsonNode? ResolveArg(string raw, JsonNode root, JsonNode? ctx)
    {
        var t = raw.Trim();
        if (t.StartsWith('$'))
        {
            return SelectNode(ctx ?? root, t) ?? SelectNode(root, t);
        }
        if ((t.StartsWith('\'') && t.EndsWith('\'')) || (t.StartsWith('"') && t.EndsWith('"')))
        {
            return JsonValue.Create(TrimQuotes(t));
        }
        // bare primitives: true/false/null/numbers
        if (bool.TryParse(t, out var b)) return JsonValue.Create(b);
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return JsonValue.Create(d);
        // The null keyword returns C# null, so `coalesce(x, null)` yields null when `x` is
        // nullish.
        if (string.Equals(t, "null", StringComparison.OrdinalIgnoreCase)) return null;
        return JsonValue.Create(t);  // treat as identifier string
    }
}
