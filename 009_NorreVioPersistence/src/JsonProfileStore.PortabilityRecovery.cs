/*
 * Reconciles one retained portability operation. It picks the receipt path from the operation
 * kind, reads the receipt and refuses to proceed if its SHA-256 no longer matches the entry. It
 * then calls the cover, export or duplicate recovery routine for Profile8 or the older format.
 * Each routine's status becomes a CommitOutcome, paired for cover and export with presentation
 * text. Any exception other than OutOfMemoryException becomes a Conflict result carrying the
 * exception message.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Buffers;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>Reconcile a retained portability operation against its exact current receipt.</summary>
    public async Task<PortabilityRecoveryResult> RecoverPortabilityOperationAsync(PortabilityRecoveryEntry entry, bool current8, CancellationToken cancellation)
    {
        // Everything runs inside the try, so an unknown kind, a missing receipt or a failed
        // recovery still returns a Conflict result instead of throwing.
        try
        {
            // Cover receipts live under the profile's cover-operations folder, named by the
            // operation id without dashes; export and duplicate receipts come from their own path
            // helpers.
            string receiptPath = entry.Kind switch
            {
                PortabilityRecoveryKind.ProfileCover1 => Path.Combine(files.ProfileDirectory(entry.ProfileId), "cover-operations", entry.OperationId.ToString("N") + ".json"),
                PortabilityRecoveryKind.Profile7Export => Export7ReceiptPath(entry.OperationId),
                PortabilityRecoveryKind.ProfileDuplicate => Copy7ReceiptPath(entry.OperationId),
                _ => throw new ArgumentException("Unknown recovery operation.")
            };
            byte[] receipt = await files.ReadBytes(receiptPath, cancellation).ConfigureAwait(false);
            // If the receipt differs from the one the caller saw, nothing is reconciled and the
            // caller must refresh first.
            if (CvoPackage.Hash(receipt) != entry.ReceiptSha256) return new(CommitOutcome.Conflict, "Retained operation changed. Refresh before reconciling its exact current receipt.");
            if (entry.Kind == PortabilityRecoveryKind.ProfileCover1)
            {
                // The Profile8 cover routine runs only when current8 is set and the stored profile
                // file identifies as Profile8; otherwise the older cover routine runs.
                bool currentProfile8 = current8 && ProfileCodecs.IdentifyComplete(await files.ReadBytes(files.ProfilePath(entry.ProfileId), cancellation).ConfigureAwait(false)) == ProfileFormatVersion.Profile8;
                if (currentProfile8)
                {
                    var change8 = await RecoverProfile8CoverChangeAsync(entry.ProfileId, entry.OperationId).ConfigureAwait(false);
                    // Only a Committed cover status maps to Committed; every other status reports
                    // Conflict, with the status and detail in the message.
                    var coverOutcome8 = change8.Status is ProfileCoverChangeStatus.Committed
                        ? CommitOutcome.Committed
                        : CommitOutcome.Conflict;
                    return PortabilityResultPresentation.Recovery(
                        new(coverOutcome8, $"{change8.Status}: {change8.Detail}") { Cover8 = change8 },
                        PresentationText.Text("Cover.Operation.RecoveryDetail", $"{change8.Status}: {change8.Detail}", change8.Status.ToString(), CoverResultPresentation.For(change8)));
                }
                var change = await RecoverProfileCoverChangeAsync(entry.ProfileId, entry.OperationId).ConfigureAwait(false);
                var coverOutcome = change.Status is ProfileCoverChangeStatus.Committed
                    ? CommitOutcome.Committed
                    : CommitOutcome.Conflict;
                return PortabilityResultPresentation.Recovery(
                    new(coverOutcome, $"{change.Status}: {change.Detail}", Cover: change),
                    PresentationText.Text("Cover.Operation.RecoveryDetail", $"{change.Status}: {change.Detail}", change.Status.ToString(), CoverResultPresentation.For(change)));
            }
            if (entry.Kind == PortabilityRecoveryKind.Profile7Export)
            {
                // For exports, current8 alone selects the Profile8 routine, without inspecting the
                // profile file.
                if (current8)
                {
                    var export8 = await RecoverProfile8ExportAsync(entry.OperationId, cancellation).ConfigureAwait(false);
                    // Status maps as Exported to Committed, NotCommitted to NotCommitted,
                    // Uncertain to Uncertain, and anything else to Conflict. The detail falls back
                    // to the status name when absent.
                    return PortabilityResultPresentation.Recovery(new(export8.Status == Profile8ExportStatus.Exported ? CommitOutcome.Committed : export8.Status == Profile8ExportStatus.NotCommitted ? CommitOutcome.NotCommitted : export8.Status == Profile8ExportStatus.Uncertain ? CommitOutcome.Uncertain : CommitOutcome.Conflict, export8.Detail ?? export8.Status.ToString()) { Export8 = export8 }, PortabilityResultPresentation.For(export8) ?? PresentationText.Raw(export8.Status.ToString()));
                }
                var export = await RecoverProfile7ExportAsync(entry.OperationId, cancellation).ConfigureAwait(false);
                return PortabilityResultPresentation.Recovery(new(export.Status == Profile7ExportStatus.Success ? CommitOutcome.Committed : export.Status == Profile7ExportStatus.NotCommitted ? CommitOutcome.NotCommitted : export.Status == Profile7ExportStatus.Uncertain ? CommitOutcome.Uncertain : CommitOutcome.Conflict, export.Detail ?? export.Status.ToString(), Export: export), PortabilityResultPresentation.For(export) ?? PresentationText.Raw(export.Status.ToString()));
            }
            // Only duplicate operations reach here; the receipt file is read again and
            // deserialized as a Copy7Receipt.
            byte[] receiptBytes = await files.ReadBytes(receiptPath, cancellation).ConfigureAwait(false);
            var receiptDocument = JsonSerializer.Deserialize<Copy7Receipt>(receiptBytes, CvoPackage.Json);
            // The Profile8 duplicate routine runs only when current8 is set and the receipt's
            // PreparedProfile decodes to a Profile8 document. A null receipt or a missing
            // PreparedProfile falls back to the Profile7 routine.
            var duplicate = current8 && receiptDocument?.PreparedProfile is string p && ProfileCodecs.IdentifyComplete(Convert.FromBase64String(p)) == ProfileFormatVersion.Profile8 ? await RecoverProfile8DuplicateAsync(entry.OperationId, cancellation).ConfigureAwait(false) : await RecoverProfile7DuplicateAsync(entry.OperationId, cancellation).ConfigureAwait(false);
            // The reported duplicate's DestinationProfileId is set to the operation id. This
            // result is returned directly, without the presentation wrapper the cover and export
            // branches use.
            return new(duplicate.Outcome, duplicate.Detail ?? duplicate.Outcome.ToString(), Profile: duplicate.Profile7, Duplicate: duplicate with { DestinationProfileId = entry.OperationId }) { Profile8 = duplicate.Profile8 };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return PortabilityResultPresentation.Recovery(new(CommitOutcome.Conflict, exception.Message), ExceptionPresentation.For(exception)); }
    }
}
