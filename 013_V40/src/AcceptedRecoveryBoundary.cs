namespace V40;

/// <summary>The accepted boundary of one recovery: its original review, failed directory, attempt and the pins it gathers.</summary>
internal struct AcceptedRecoveryBoundary
{
    internal bool authorizeReconstructedResourceRetirement;
    internal Review original;
    internal (string Operation, string Evidence, FilePin Pin) pending;
    internal string attempt;
    internal List<FilePin> pins;
    internal string evidenceDirectory;
}
