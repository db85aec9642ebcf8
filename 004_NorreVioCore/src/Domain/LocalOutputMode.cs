/*
 * Selects the local output target: the Windows default device or a specific endpoint.
 */
namespace NorreVio.Core.Domain;

public enum LocalOutputMode
{
    WindowsDefault,
    SpecificEndpoint
}
