/*
 * Names topmost strategies; Compatibility is the zero and default strategy.
 */
namespace NorreVio.Core.Domain;

public enum TopmostStrategy
{
    Compatibility,
    Event,
    EventAndCompatibility
}
