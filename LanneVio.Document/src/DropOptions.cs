/*
 * Holds a trial-mode flag and a cap on level-one nodes during trial.
 */
namespace LanneVio.Document;

public readonly record struct DropOptions(bool IsTrialMode, int MaxLevel1NodesInTrial);
