namespace LanneVio.Ai.Contracts;

/// <summary>
/// Holds the namespace that MainForm imports; no contract type lives here yet.
/// </summary>
internal static class ContractsNamespace
{
}
