/*
 * Stands in for native PCM output that could not be started: it reports fixed limits but admits
 * nothing, answering every clip with Cancelled if cancellation was already requested and Busy
 * otherwise. Each answer carries the stored error text and no operation.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop;

internal sealed class UnavailableNativeOutput : IAdmittedPcmOutput
{
    private readonly string error;

    public UnavailableNativeOutput(string error)
    {
        this.error = error;
        Limits = new(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1));
    }
    public AdmittedPcmLimits Limits { get; }

    public PcmAdmission Admit(PcmClip clip, ImmutableArray<IAdmittedPcmOperation> predecessors, CancellationToken cancellation) =>
        new(cancellation.IsCancellationRequested ? PcmAdmissionDisposition.Cancelled : PcmAdmissionDisposition.Busy,
            null, error, ImmutableArray<IAdmittedPcmOperation>.Empty);
}
