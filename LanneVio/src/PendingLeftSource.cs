namespace LanneVio;

/// <summary>Which module loaded the master data that waits in the Validation tab.</summary>
internal enum PendingLeftSource
{
    None,
    Customize,
    AICustomizer
}

/// <summary>Where the user goes on after pending master data is valid.</summary>
internal enum PendingWorkflowTarget
{
    None,
    Customizer,
    AiCustomizer
}
