/*
 * Observes the selected activation work of a playback operation and records either its result or
 * its fault under owner.gate.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
namespace NorreVio.Audio;
public sealed partial class AudioService
{
    private sealed partial class Operation
    {
        internal async Task ObserveSelectedActivation()
        {
            // With no activation work there is nothing to record, and FinishedResult does not
            // count it as pending.
            if (activationWork is null) return;
            try
            {
                var activation = await activationWork.ConfigureAwait(false);
                lock (owner.gate)
                {
                    activationResult = activation;
                    // An already admitted result is replaced by a copy carrying the activation, so
                    // results built afterwards include it.
                    if (admittedResult is not null)
                        admittedResult = admittedResult with { Activation = activation };
                }
            }
            catch (Exception exception)
            {
                lock (owner.gate)
                {
                    // Activation faults are filed with the PTT retirement errors, so
                    // FinishedResult reports them as part of the PTT error.
                    pttRetirementError = Combine(pttRetirementError, "PTT activation: " + exception);
                    pttRetirementPresentation = PlaybackResultPresentation.Join(pttRetirementPresentation,
                        PresentationText.Text(
                            "Audio.Retirement.PttActivation",
                            "PTT activation: " + exception,
                            [ExceptionPresentation.ForTechnical(exception)]));
                }
            }
        }
    }
}
