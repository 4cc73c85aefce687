namespace LanneVio;

/// <summary>
/// Actions checked against the signed-in user's roles by RoleBasedAccessEvaluator.
/// </summary>
public enum AppPermission
{
    FileNew,
    FileOpen,
    FileClose,
    FileSave,
    FileSaveAs,
    FilePrintCv,
    UserHelp,
    UserAbout,
    EditOwnCv,
    SaveOwnCv,
    CreateCvForOthers,
    EditCvForOthers,
    SaveCvForOthers,
    ExportCvForOthers,
    ResumeOpenOwn,
    ResumeOpenAny,
    SaveData,
    EditJson,
    ManageSettings,
    InstallLicense,
    ManageMultiUser
}
