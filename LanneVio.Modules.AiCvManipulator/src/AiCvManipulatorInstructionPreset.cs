namespace LanneVio.Modules.AiCvManipulator;

/// <summary>
/// Instruction preset with an identifier, a display name and the instruction text.
/// </summary>
internal sealed record AiCvManipulatorInstructionPreset(
    string Id,
    string DisplayName,
    string Instruction
);
