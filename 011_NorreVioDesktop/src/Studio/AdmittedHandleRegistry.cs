/*
 * Forwards Limits and Admit to the wrapped output and records each admitted operation by its
 * OperationId under a weak reference, so that Find can return the handle later without keeping it
 * alive. Admit and Find share one lock around the dictionary. Once the table holds 4096 or more
 * entries, each Admit first removes the entries whose targets have been collected, then adds the
 * new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop.Studio;

internal sealed class AdmittedHandleRegistry : IAdmittedPcmOutput
{
    IAdmittedPcmOutput inner;
    readonly object gate;
    readonly Dictionary<Guid, WeakReference<IAdmittedPcmOperation>> handles;

    public AdmittedHandleRegistry(IAdmittedPcmOutput inner)
    {
        this.inner = inner;
        gate = new object();
        handles = new Dictionary<Guid, WeakReference<IAdmittedPcmOperation>>();
    }

    public AdmittedPcmLimits Limits => inner.Limits;

    public PcmAdmission Admit(PcmClip clip,
                              ImmutableArray<IAdmittedPcmOperation> replacePredecessors,
                              CancellationToken operationLifetime)
    {
        var admission = inner.Admit(clip, replacePredecessors, operationLifetime);
        if (admission.Operation is { } operation)
        {
            lock (gate)
            {
                // Pruning removes only collected entries, so live handles stay and the count can
                // remain at or above 4096, which repeats the scan on every later admission.
                if (handles.Count >= 4096)
                {
                    foreach (var id in handles
                                .Where(pair => !pair.Value.TryGetTarget(out _))
                                .Select(pair => pair.Key)
                                .ToArray())
                    {
                        handles.Remove(id);
                    }
                }
                // The indexer overwrites any earlier entry with the same OperationId instead of
                // throwing.
                handles[operation.OperationId] = new WeakReference<IAdmittedPcmOperation>(operation);
            }
        }
        return admission;
    }

    internal IAdmittedPcmOperation? Find(Guid operationId)
    {
        lock (gate)
        {
            // The result is null both for an unknown id and for an operation that has already been
            // collected.
            return handles.TryGetValue(operationId, out var weak) &&
                   weak.TryGetTarget(out var operation)
                ? operation : null;
        }
    }
}
