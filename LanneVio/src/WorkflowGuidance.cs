/*
 * Maps each workflow step to a status-bar text looked up by resource key through Localizer.Get.
 * The class keeps no state, so its methods can be called in any order. Two of them pick a text by
 * PendingWorkflowTarget, and one inserts an error count into a format string.
 */
using System.Globalization;
using LanneVio.Shared;

namespace LanneVio;

/// <summary>Status-bar texts that tell the user the next step after each workflow step.</summary>
internal static class WorkflowGuidance
{
    public static string AfterCustomizeSourceLoaded() => Localizer.Get("Guidance_CustomizeSourceLoaded");

    public static string AfterCustomizeSourceRoutedToValidation() => Localizer.Get("Guidance_CustomizeSourceRoutedToValidation");

    /// <summary>
    /// Customizer and AiCustomizer targets get their own next-step texts; every other target value
    /// falls through to the generic text.
    /// </summary>
    public static string AfterValidationValid(PendingWorkflowTarget target) => target switch
    {
        PendingWorkflowTarget.Customizer => Localizer.Get("Guidance_ValidationValidCustomizer"),
        PendingWorkflowTarget.AiCustomizer => Localizer.Get("Guidance_ValidationValidAiCustomizer"),
        _ => Localizer.Get("Guidance_ValidationValid")
    };

    /// <summary>
    /// The count is inserted with the current culture into the localized format string, so 3 errors
    /// fills its first placeholder with 3.
    /// </summary>
    public static string AfterValidationErrors(int errorCount) =>
        string.Format(CultureInfo.CurrentCulture, Localizer.Get("Guidance_ValidationErrorsFormat"), errorCount);

    /// <summary>
    /// Uses the same target split as AfterValidationValid, with the texts for after saving.
    /// </summary>
    public static string AfterValidationSaved(PendingWorkflowTarget target) => target switch
    {
        PendingWorkflowTarget.Customizer => Localizer.Get("Guidance_ValidationSavedCustomizer"),
        PendingWorkflowTarget.AiCustomizer => Localizer.Get("Guidance_ValidationSavedAiCustomizer"),
        _ => Localizer.Get("Guidance_ValidationSaved")
    };

    public static string AfterAiCustomizerJobDescriptionLoaded() => Localizer.Get("Guidance_JobDescriptionLoaded");

    public static string AfterAiCustomizerExtractionCompleted() => Localizer.Get("Guidance_AiExtractionCompleted");

    public static string AfterPreviewOpened() => Localizer.Get("Guidance_PreviewOpened");

    public static string AfterExportSaved() => Localizer.Get("Guidance_ExportSaved");

    public static string AfterAiCvManipulatorSourceLoaded() => Localizer.Get("Guidance_AiCvManipulatorSourceLoaded");
}
