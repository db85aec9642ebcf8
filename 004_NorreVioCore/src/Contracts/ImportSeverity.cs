namespace NorreVio.Core.Contracts;

public enum ImportSeverity
{
    Warning,
    NonBlocking,
    Recoverable,
    Blocking,
    // Written as Blocking now; kept so that import candidates stored with "Error" (by name) still read back.
    Error
}
