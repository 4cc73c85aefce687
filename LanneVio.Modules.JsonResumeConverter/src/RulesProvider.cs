/*
 * Reads parser rules from a JSON file, compiles them, and publishes them as one shared object
 * replaced under a lock. A file watcher reloads on change, and a failed reload keeps the previous
 * rules. Errors in the first load reach the caller of Init.
 */
using System.Text.Json;
using LanneVio.Shared;

namespace LanneVio.Modules.JsonResumeConverter;

public static class RulesProvider
{
    static readonly Lock _lock = new();
    static ParserRules _rules = new();
    static FileSystemWatcher? _watcher;

    public static ParserRules Current { get { lock (_lock) return _rules; } }

    public static void Init(string path)
    {
        Load(path);
        // Later Init calls reload but keep the first watcher and its path.
        if (_watcher != null) return;

        _watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path))
        {
            NotifyFilter = NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _watcher.Changed += (_, __) => TryReload(path);
        // If watching cannot start, the watcher is discarded, so the next Init tries again.
        try { _watcher.EnableRaisingEvents = true; }
        catch { _watcher.Dispose(); _watcher = null; }
    }

    static void TryReload(string path)
    {
        try { Load(path); }
        catch { /* keep current */ }
    }

    static void Load(string path)
    {
        var json = File.ReadAllText(path);
        var rules = JsonSerializer.Deserialize<ParserRules>(json, JsonOptionsFactory.PropertyNameCaseInsensitive()) ?? new ParserRules();
        rules.Compile();
        // Compiling before the swap means Current never returns rules with uncompiled regexes.
        lock (_lock) _rules = rules;
    }
}
