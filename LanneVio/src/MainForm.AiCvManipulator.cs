using LanneVio.Abstractions;
using LanneVio.SharedResources;

namespace LanneVio;

public partial class MainForm
{
    /// <summary>
    /// The panel shows the result itself; the status bar repeats the outcome.
    /// </summary>
    private void AiAssistedCvManipulatorPanel_ExecutionCompleted(object? sender, AiRewriteResult result)
    {
        SetGeneralStatus(
            result.Success
                ? Resource1.AiShared_GeneratedContentNotice
                : AiOperationMessageFormatter.FormatFailure(result.ErrorMessage, Resource1.AiCvManipulator_Error_FailedFormat),
            0);
    }
}
