namespace NorreVio.Core.Contracts;

public enum PortabilityRecoveryKind
{
    Export,
    Export7,
    ProfileExport,
    Profile7Export,
    Duplicate,
    DuplicateProfile,
    ProfileDuplicate,
    Cover,
    CoverOperation,
    ProfileCover1,
    Backup
}
