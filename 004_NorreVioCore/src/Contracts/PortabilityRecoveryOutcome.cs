namespace NorreVio.Core.Contracts;

public enum PortabilityRecoveryOutcome
{
    ConvergedClean,
    Uncertain
}
