/*
 * Flag values are distinct powers of two, so they combine by OR; Control | Shift equals 6.
 */
namespace NorreVio.Core.Domain;

[Flags]
public enum Modifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
