namespace LanneVio.Abstractions;

/// <summary>
/// One module in modules.json: its id, the capabilities it offers ("import", "export") and its formats.
/// </summary>
public sealed class ModuleDescriptor
{
    public string Id { get; init; } = string.Empty;

    public string[]? Capabilities { get; init; }

    public ModuleFormatDescriptor[]? Formats { get; init; }
}

/// <summary>
/// One file format of a module, as the open and save dialogs list it.
/// </summary>
public sealed class ModuleFormatDescriptor
{
    public string Id { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string[]? Extensions { get; init; }

    public int? SortOrder { get; init; }

    /// <summary>Dialog filter text; when blank, ModuleCatalog.BuildFilter makes one from the extensions.</summary>
    public string? Filter { get; init; }
}
