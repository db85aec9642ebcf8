/*
 * Declares two async steps: observing a settings conflict, which may yield null, and then
 * resolving that observation with a Local or Remote choice.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface ISettingsConflictStore
{
    Task<SettingsConflictObservation?> ObserveSettingsConflictAsync(CancellationToken cancellation = default);

    Task<SettingsConflictResolution> ResolveSettingsConflictAsync(ApplicationSettings local,
        SettingsConflictObservation observed, SettingsConflictChoice choice,
        CancellationToken cancellation = default);
}
