namespace LanneVio;

/// <summary>Kinds of status-bar message that stay until the next message.</summary>
internal enum ToastType
{
    Error,
    Alert
}

/// <summary>Kinds of status-bar message that stay until the next message.</summary>
internal enum StatusKind
{
    Warning
}
