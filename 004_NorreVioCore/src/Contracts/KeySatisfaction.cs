/*
 * Has only Simulated, which PttState uses as its default satisfaction.
 */
namespace NorreVio.Core.Contracts;

public enum KeySatisfaction
{
    Simulated,
}
