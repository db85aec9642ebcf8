/*
 * Lists import severities, from Warning at 0 to Blocking at 3, in declaration order.
 */
namespace NorreVio.Core.Contracts;

public enum ImportSeverity
{
    Warning,
    NonBlocking,
    Recoverable,
    Blocking
}
