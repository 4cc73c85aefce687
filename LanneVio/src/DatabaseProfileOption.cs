namespace LanneVio;

/// <summary>One database profile from the Database section, as the settings dialog lists it.</summary>
internal sealed record DatabaseProfileOption(string Name, string Provider, string DatabasePath, bool Enabled);
