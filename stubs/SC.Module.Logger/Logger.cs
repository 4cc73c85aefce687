// Stand-in for SC.Module.Logger, the maker's logging library, which cannot be had here.
// A small working replacement with the members the code calls: it formats message templates
// and writes the lines through System.Diagnostics.Trace, which the start routes to its log file.
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SC.Module.Logger;

public class Logger
{
    private static readonly Regex Hole = new(@"\{[^{}]+\}", RegexOptions.Compiled);

    private readonly string? _category;

    public Logger(string? category = null)
    {
        _category = category;
    }

    public void LogInformation(string message, params object[] args)
        => Trace.TraceInformation(Format(message, args));

    public void LogDebug(string message, params object[] args)
        => Trace.WriteLine(Format(message, args));

    public void LogWarning(string message, params object[] args)
        => Trace.TraceWarning(Format(message, args));

    public void LogError(Exception exception, string message, params object[] args)
        => Trace.TraceError(Format(message, args) + (exception is null ? string.Empty : Environment.NewLine + exception));

    /// <summary>Fills the template's holes ({Name} or {0}) with the arguments in order.</summary>
    private string Format(string message, object[] args)
    {
        var index = 0;
        var text = args is { Length: > 0 }
            ? Hole.Replace(message ?? string.Empty, m => index < args.Length ? Convert.ToString(args[index++]) ?? string.Empty : m.Value)
            : message ?? string.Empty;
        return _category is null ? text : $"[{_category}] {text}";
    }
}
