namespace NorreVio.Core.Contracts;

public enum KeySatisfaction
{
    Simulated,
    Uncertain,
    Retiring
}
