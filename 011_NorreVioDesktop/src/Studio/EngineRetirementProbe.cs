/*
 * Read serializes an arbitrary diagnostic object to JSON and folds its "Contributions" and
 * "SealedPredecessors" arrays into a Shape of counts and aggregated flags. It returns null
 * whenever serialization fails or a required property is missing or has the wrong kind. The three
 * query methods each call Read and combine Shape fields, passing null on as an unknown result.
 * Confirm calls Read on an operation's diagnostic and walks its sealed predecessors depth first
 * through the supplied callbacks, requiring every operation it reaches to have at least one
 * contribution, all of them retired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop.Studio;

internal static class EngineRetirementProbe
{
    /// <summary>
    /// Cause strings that count as a plain stop; the default string comparer matches them ordinally
    /// and case sensitively.
    /// </summary>
    static readonly HashSet<string> PlainStopCauses = new HashSet<string>
    {
        "CallerCancelled",
        "Replaced",
        "LifecycleFault",
        "AuthorizationExpired",
        "SessionClosing"
    };

    internal readonly record struct Shape(
        int Contributions,
        bool AllRetired,
        ImmutableArray<System.Guid> Predecessors)
    {
        /// <summary>
        /// Sum of ObservedReadFrames over every contribution.
        /// </summary>
        public long ObservedReadFrames { get; init; }
        public bool AnyNatural { get; init; }
        public bool PlainStop { get; init; }
        public bool UnconfirmedUnread { get; init; }
        public bool AnyUnretired { get; init; }
        public bool AbsentLive { get; init; }
        public bool AbsentStopped { get; init; }
    }

    internal static Shape? Read(object diagnostic)
    {
        if (diagnostic == null)
            return null;
        JsonElement document;
        try
        {
            // Serializing with the runtime type picks up the properties of the concrete diagnostic
            // class, not just those of object.
            document = JsonSerializer.SerializeToElement(diagnostic,
                                                         diagnostic.GetType());
        }
        catch (Exception exception) when (
            exception is NotSupportedException || exception is JsonException ||
            exception is InvalidOperationException)
        {
            return null;
        }
        if (document.ValueKind != JsonValueKind.Object ||
            !document.TryGetProperty("SealedPredecessors", out var sealedPredecessors) ||
            sealedPredecessors.ValueKind != JsonValueKind.Array ||
            !document.TryGetProperty("Contributions", out var contributions) ||
            contributions.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Flags combined with &= start true and flags combined with |= start false, so an empty
        // Contributions array yields AllRetired, PlainStop and the Absent flags all true; the
        // query methods guard with Contributions > 0.
        var count = 0;
        var allRetired = true;
        var anyNatural = false;
        var plainStop = true;
        var unconfirmedUnread = true;
        var anyUnretired = false;
        var absentLive = true;
        var absentStopped = true;
        var observedReadFrames = 0L;
        foreach (var contribution in contributions.EnumerateArray())
        {
            if (contribution.ValueKind != JsonValueKind.Object ||
                !contribution.TryGetProperty("Retired", out var retired) ||
                retired.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                // A single contribution without a boolean Retired rejects the whole diagnostic.
                return null;
            }
            count++;
            allRetired &= retired.GetBoolean();
            var natural = contribution.TryGetProperty("Natural", out var naturalElement) &&
                            naturalElement.ValueKind == JsonValueKind.True;
            anyNatural |= natural;
            // A missing, non-integer or negative ObservedReadFrames also rejects the whole
            // diagnostic.
            if (!contribution.TryGetProperty("ObservedReadFrames", out var frames) ||
                !frames.TryGetInt64(out var observed) || observed < 0)
            {
                return null;
            }
            observedReadFrames += observed;
            var plain = contribution.TryGetProperty("Cause", out var causeElement) &&
                       causeElement.ValueKind == JsonValueKind.String &&
                       PlainStopCauses.Contains(causeElement.GetString()!);
            plainStop &= plain;
            // A contribution counts as unread if it is retired, or if it read 0 frames, stopped
            // for a plain cause and was not natural; for example Retired false, ObservedReadFrames
            // 0, Cause "Replaced" and no Natural qualifies.
            var unread = retired.GetBoolean() || (observed == 0 && plain && !natural);
            unconfirmedUnread &= unread;
            // A Cause that is absent or JSON null counts as missing; a Cause of any other
            // non-string kind is neither missing nor plain.
            var missingCause = !contribution.TryGetProperty("Cause", out var absentCause) ||
                               absentCause.ValueKind == JsonValueKind.Null;
            var unretiredState = contribution.TryGetProperty("State", out var state) &&
                                 state.ValueKind == JsonValueKind.String &&
                                 state.GetString() is "Retiring" or "Quarantined";
            anyUnretired |= !retired.GetBoolean();
            // AbsentLive accepts a missing cause as well as a plain one, while AbsentStopped needs
            // a plain cause together with a State of "Retiring" or "Quarantined".
            absentLive &= retired.GetBoolean() ||
                          (observed == 0 && !natural && (missingCause || plain));
            absentStopped &= retired.GetBoolean() ||
                             (observed == 0 && !natural && plain && unretiredState);
        }
        var predecessors = ImmutableArray.CreateBuilder<System.Guid>();
        foreach (var value in sealedPredecessors.EnumerateArray())
        {
            // Every predecessor entry must be a GUID string; one bad entry makes the result null.
            if (value.ValueKind != JsonValueKind.String || !value.TryGetGuid(out var id))
                return null;
            predecessors.Add(id);
        }
        return new Shape(count, allRetired, predecessors.ToImmutable())
        {
            ObservedReadFrames = observedReadFrames,
            AnyNatural = anyNatural,
            PlainStop = plainStop,
            UnconfirmedUnread = unconfirmedUnread,
            AnyUnretired = anyUnretired,
            AbsentLive = absentLive,
            AbsentStopped = absentStopped
        };
    }

    internal static bool? UnconfirmedNeverRead(object diagnostic)
    {
        var shape = Read(diagnostic);
        // False when there are no contributions, null when Read fails.
        return shape is { } value ? value.Contributions > 0 && value.UnconfirmedUnread : null;
    }

    internal static (bool Live, bool Natural)? ListenerAbsence(object diagnostic, bool stopped)
    {
        var shape = Read(diagnostic);
        // With stopped set, only AbsentStopped decides; otherwise at least one contribution must
        // still be unretired and AbsentLive must hold. Natural is reported in either case.
        return shape is { } value
            ? (value.Contributions > 0 &&
                   (stopped ? value.AbsentStopped : value.AnyUnretired && value.AbsentLive),
               value.AnyNatural)
            : null;
    }

    internal static bool? NeverConsumed(object diagnostic)
    {
        var shape = Read(diagnostic);
        // True only when every cause is plain, no frames were read in total and no contribution is
        // natural.
        return shape is { } value
            ? value.Contributions > 0 && value.PlainStop &&
              value.ObservedReadFrames == 0 && !value.AnyNatural
            : null;
    }

    internal static bool? Confirm(IAdmittedPcmOperation operation,
                                  Func<IAdmittedPcmOperation, object> diagnostic,
                                  Func<System.Guid, IAdmittedPcmOperation> predecessor)
    {
        // One visited set is shared across the recursion, so an operation reached twice, through a
        // cycle or a shared ancestor, is evaluated once and counts as confirmed on the second
        // visit.
        var visited = new HashSet<System.Guid>();
        static bool? Predecessors(IAdmittedPcmOperation handle,
                                  Func<IAdmittedPcmOperation, object> diagnostic,
                                  Func<System.Guid, IAdmittedPcmOperation> predecessor,
                                  HashSet<System.Guid> visited)
        {
            if (!visited.Add(handle.OperationId))
                return true;
            var shape = Read(diagnostic(handle));
            if (shape is not { } value)
                return null;
            // An operation with no contributions, or with any unretired contribution, gives false.
            if (value.Contributions == 0 || !value.AllRetired)
                return false;
            foreach (var id in value.Predecessors)
            {
                var earlier = predecessor(id);
                // A predecessor id that the callback cannot resolve makes the whole answer unknown
                // (null).
                if (earlier == null)
                    return null;
                var confirmed = Predecessors(earlier, diagnostic, predecessor, visited);
                // The first false or null result ends the walk; for example, if A's only
                // predecessor B has a contribution with Retired false, Predecessors(B) gives false
                // and Confirm(A) returns false.
                if (confirmed != true)
                    return confirmed;
            }
            return true;
        }
        return Predecessors(operation, diagnostic, predecessor, visited);
    }
}
