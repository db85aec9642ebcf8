/*
 * Enumerates three credential states, declared as None, NewDeviceOnly, Authorized.
 */
namespace NorreVio.Reporting.Client;

public enum ReportingCredentialStatus
{
    None,
    NewDeviceOnly,
    Authorized
}
