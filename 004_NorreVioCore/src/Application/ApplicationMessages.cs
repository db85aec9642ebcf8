/*
 * Declares the application layer's message types: immutable records for retirement outcomes, page
 * context, eligibility flags, exit conflicts and toggle results, plus a toggle intent class whose
 * state is held in internal members.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed record EffectiveRetirementState(
    Guid OperationId,
    Guid ProfileId,
    long WorkingRevision,
    long EffectiveRevision,
    long ContextGeneration,
    long ValidationGeneration,
    EffectiveRetirementStatus Status,
    string Detail,
    RestorationOperation SettingsOperation,
    ImmutableArray<Guid> RemovedPages,
    ImmutableArray<Guid> RemovedIndependentSlots,
    ImmutableArray<Guid> PlaybackIds,
    ImmutableArray<Guid> MonitoringIds);

public sealed record PageContextToken(Guid ProfileId, Guid PageId, long ContextGeneration, long PageGeneration);

public sealed record ApplicationEligibility(
    bool Authorable,
    bool CanActivate,
    bool PaginatedContext,
    bool AppearanceEditorEligible,
    bool HostAvailable,
    string Detail);

public sealed record ExitSettingsConflict(Guid Id);

public sealed class ProfileToggleIntent
{
    /// <summary>
    /// With the constructor internal, code in other assemblies cannot construct the intent. The
    /// intent wraps the input context it is given, and Consumed starts false because this class
    /// never sets it.
    /// </summary>
    internal ProfileToggleIntent(InputContextToken context)
    {
        Context = context;
    }

    internal InputContextToken Context { get; }
    internal bool Consumed;
}

public sealed record ProfileToggleResult(bool Succeeded, Guid? ProfileId, bool Activated, string Message);
