/*
 * Internal enum with two states, Active and Retiring.
 */
namespace NorreVio.Persistence;

internal enum RegistrationState
{
    /// <summary>
    /// Zero, so a default RegistrationState value is Active.
    /// </summary>
    Active = 0,
    Retiring = 1,
}
