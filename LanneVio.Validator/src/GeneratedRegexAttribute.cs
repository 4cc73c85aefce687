using System.Collections.Concurrent;
using System.Reflection;

namespace System.Text.RegularExpressions;

/// <summary>
/// net48 fill for .NET's [GeneratedRegex]: holds the pattern and options; <see cref="Get"/> builds
/// the Regex from the attribute on the named method, once.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    private static readonly ConcurrentDictionary<(Type, string), Regex> _cache = new();

    public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None)
    {
        Pattern = pattern;
        Options = options;
    }

    public string Pattern { get; }

    public RegexOptions Options { get; }

    /// <summary>The cached Regex for the [GeneratedRegex] method <paramref name="method"/> of <paramref name="type"/>.</summary>
    public static Regex Get(Type type, string method) => _cache.GetOrAdd((type, method), key =>
    {
        var attribute = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!;
        return new Regex(attribute.Pattern, attribute.Options);
    });
}
