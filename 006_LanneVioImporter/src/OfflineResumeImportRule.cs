using System.Text.Json;

namespace LanneVio.Importer;

internal enum OfflineResumeImportRuleType
{
    SectionHeading,
    PresentTerm,
    OrganizationTerm,
    EducationInstitutionTerm,
    MonthAlias,
    ListSeparator
}

internal enum OfflineResumeImportRuleSource
{
    Embedded,
    Installation,
    User
}

internal enum OfflineResumeImportRuleOperation
{
    /// <summary>
    /// Add, as the first member, is the default value, so reordering changes it.
    /// </summary>
    Add,
    Extend,
    Replace,
    Disable,
    RemoveValues,
    SetPriority
}
