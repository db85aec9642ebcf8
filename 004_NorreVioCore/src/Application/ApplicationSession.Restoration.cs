/*
 * Records a restoration intent and turns its outcome into restorationDiagnostic, but only while
 * the refresh, context and, with Settings4Enabled, the settled operating state that started the
 * request are still current.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    async Task ConfirmRestorationIntentAsync(long refresh, RestorationContextToken context,
        SettledProfileOperation operatingState, bool visible)
    {
        // Rechecked under the gate before every write, so a superseded request never overwrites a
        // newer diagnostic.
        bool IsCurrent() => refresh == restorationRefreshSequence &&
            context == restorationContext &&
            (!Settings4Enabled || !operatingStateExitFrozen && !restoringOperatingState &&
                settledProfileOperation == operatingState &&
                SettledOperationCurrent(operatingState));
        try
        {
            var operation = await RecordRestorationIntentAsync(context, visible, true,
                lifetime.Token, IsCurrent, operatingState, false).ConfigureAwait(false);
            if (operation is not null)
            {
                var acknowledgement = await operation.Completion.ConfigureAwait(false);
                lock (gate)
                {
                    // The acknowledgement is also ignored if the restore generation moved on since
                    // the operation was recorded.
                    if (!closing && IsCurrent() &&
                        operation.RestoreGeneration == settings.RestoreGeneration)
                    {
                        // Only a Completed status with a Committed write clears the diagnostic;
                        // otherwise the write's detail is shown, or a fixed message when none
                        // exists.
                        restorationDiagnostic = acknowledgement is
                            {
                                Status: SaveAcknowledgementStatus.Completed,
                                Write.Outcome: CommitOutcome.Committed,
                            }
                            ? null
                            : acknowledgement?.Write?.Detail ??
                                "Restoration intent was not durably acknowledged.";
                        Publish();
                    }
                }
            }
            else
            {
                lock (gate)
                {
                    // A null operation yields a waiting message, unless a protective clear is
                    // pending.
                    if (!closing && IsCurrent() && protectiveClear is null)
                    {
                        restorationDiagnostic =
                            "Restoration intent awaits confirmed current durable Profile evidence.";
                        Publish();
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (gate)
            {
                if (!closing && IsCurrent())
                {
                    restorationDiagnostic = exception.Message;
                    Publish();
                }
            }
        }
    }
}
