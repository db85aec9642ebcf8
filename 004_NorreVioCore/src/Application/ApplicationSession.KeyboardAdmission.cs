/*
 * Bundles a keyboard-triggered command with its owning session, the key observation and the
 * delegate that runs it, along with mutable completion state. Both internal constructors pass
 * through the private one. A bare admission gets a fresh command id and no push-to-talk keys,
 * while a playback admission reuses the request's operation id and copies its binding keys.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed class KeyboardCommandAdmission
{
    internal readonly ApplicationSession Owner;
    internal readonly RadialKeyObservation Key;
    internal readonly Func<TriggerResult> Execute;
    internal readonly ImmutableArray<int> PttKeys;
    internal bool Completed;
    internal string? Winner;

    public Guid CommandId { get; }

    internal KeyboardCommandAdmission(ApplicationSession owner, RadialKeyObservation key, Func<TriggerResult> execute)
        : this(owner, key, execute, Guid.NewGuid(), ImmutableArray<int>.Empty)
    {
    }

    /// <summary>
    /// With no PttBinding the key list is set to Empty rather than left as a default array, so
    /// PttKeys can always be enumerated.
    /// </summary>
    internal KeyboardCommandAdmission(ApplicationSession owner, RadialKeyObservation key, Func<TriggerResult> execute,
        PlaybackRequest request)
        : this(owner, key, execute, request.OperationId, request.PttBinding is { } ptt
            ? [.. PlaybackCoordinator.BindingKeys(ptt)] : ImmutableArray<int>.Empty)
    {
    }

    private KeyboardCommandAdmission(ApplicationSession owner, RadialKeyObservation key, Func<TriggerResult> execute,
        Guid commandId, ImmutableArray<int> pttKeys)
    {
        Owner = owner;
        Key = key;
        Execute = execute;
        CommandId = commandId;
        PttKeys = pttKeys;
    }
}
