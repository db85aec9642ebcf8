using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;

/// <summary>
/// Core-owned active profile state. The UI may read projections and submit commands;
/// it cannot mutate profiles, asset references, playback state or save-task state except
/// through these methods.
/// </summary>
public sealed partial class ApplicationSession
{
    public async Task<ProfileCoverEditResult> EditProfileCoverAsync(
        ProfileId id, ReadOnlyMemory<byte>? source, bool newCover, CancellationToken cancellation)
    {
        CoverAdmission admission = coverAdmissions.GetOrAdd(id, _ => new CoverAdmission());
        bool acquired = await admission.Gate.WaitAsync(TimeSpan.Zero, cancellation).ConfigureAwait(false);
        bool admitted;
        lock (gate)
            admitted = acquired && coverAdmissions.TryGetValue(id, out CoverAdmission? held)
                && ReferenceEquals(held, admission);
        if (acquired && !admitted)
            admission.Gate.Release();
        if (!admitted)
            return CoverResultPresentation.Edit(
                new ProfileCoverEditResult(false, default, default, default, default,
                    "Another cover operation owns this profile."), "Cover.Edit.Busy");
        Guid? operation = default;
        CancellationTokenSource? attempt = default;
        try
        {
            attempt = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token, cancellation);
            NormalizedProfileCover? image = default;
            if (source is not null)
            {
                CoverCodecResult normalized = await codec.NormalizeAsync(
                    source.Value, attempt.Token).ConfigureAwait(false);
                if (normalized.Failure != CoverFailure.None || normalized.Image is null)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, default, default, default, normalized.Failure, normalized.Detail),
                        CoverResultPresentation.For(normalized));
                image = normalized.Image;
            }
            // Exclude complete save admission/finalization before reading the draft and
            // the save task. An interleaved complete save must not win with camel.json or
            // its transaction while this binary draft still carries the previous cover.
            // Mark then wait; otherwise a steady stream of completions can postpone a
            // draft checkpoint until cancellation or application exit.
            Task joined;
            lock (gate) joined = saves[id].Join();
            await joined.ConfigureAwait(false);
            // A later complete save can only be admitted while this cover remains legal.
            // Re-check every durable prerequisite after that queue delay while the gate
            // still excludes all other complete submissions and task finalization.
            lock (gate)
            {
                if (!CoverAdmissionCurrent(admission.Capability, admission.Working)
                    || saves[id].State.State != ProfileSaveLifecycle.Idle)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, default, default, default, CoverFailure.None,
                        "The captured complete draft or its durable save changed."),
                        "Cover.Edit.DraftChanged");
            }
            CompleteApplicationProfile complete;
            Profile8Document? v8 = admission.Working.Profile8;
            if (v8 is not null)
            {
                IProfile8ApplicationStore store = ApplicationStore8!;
                Profile8CoverChangeResult prepared = await store.PrepareProfileCoverChangeAsync(
                    store.CaptureProfileCoverRequest(v8, v8), v8, image, attempt.Token)
                    .ConfigureAwait(false);
                operation = prepared.OperationId;
                if (prepared.Status != ProfileCoverChangeStatus.Prepared || operation is null
                    || prepared.Target is null)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, operation, default, default, CoverFailure.None,
                        prepared.Detail ?? prepared.Status.ToString()),
                        CoverResultPresentation.For(prepared) ?? PresentationText.Raw(
                            prepared.Status.ToString()));
                Profile8CoverChangeResult entered = await store.AdmitProfileCoverChangeAsync(
                    id, operation.Value, prepared.Target, image, attempt.Token).ConfigureAwait(false);
                if (entered.Status != ProfileCoverChangeStatus.Admitted)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, operation, default, default, CoverFailure.None,
                        entered.Detail ?? entered.Status.ToString()),
                        CoverResultPresentation.For(entered) ?? PresentationText.Raw(
                            entered.Status.ToString()));
                complete = new CompleteApplicationProfile(prepared.Target);
            }
            else
            {
                IProfile7ApplicationStore store = ApplicationStore7!;
                ProfileCoverChangeToken changeRequest = store.CaptureProfileCoverRequest(
                    admission.Working.Profile7!, admission.Working.Profile7!);
                ProfileCoverChangeResult prepared = await store.PrepareProfileCoverChangeAsync(
                    changeRequest, admission.Working.Profile7!, image, attempt.Token).ConfigureAwait(false);
                operation = prepared.OperationId;
                if (prepared.Status != ProfileCoverChangeStatus.Prepared || operation is null
                    || prepared.Target is null)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, operation, default, default, CoverFailure.None,
                        prepared.Detail ?? prepared.Status.ToString()),
                        CoverResultPresentation.For(prepared) ?? PresentationText.Raw(
                            prepared.Status.ToString()));
                ProfileCoverChangeResult entered = await store.AdmitProfileCoverChangeAsync(
                    id, operation.Value, prepared.Target, image, attempt.Token).ConfigureAwait(false);
                if (entered.Status != ProfileCoverChangeStatus.Admitted)
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, operation, default, default, CoverFailure.None,
                        entered.Detail ?? entered.Status.ToString()),
                        CoverResultPresentation.For(entered) ?? PresentationText.Raw(
                            entered.Status.ToString()));
                complete = new CompleteApplicationProfile(prepared.Target);
            }
            lock (gate)
            {
                if (attempt.IsCancellationRequested
                    || !CoverAdmissionCurrent(admission.Capability, admission.Working))
                {
                    // The exact draft is not current, so publish neither the broken pair as
                    // canonical state nor an unadmitted save. The operation receipt owns the
                    // new assets for recovery and remains committable if still current.
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                        false, operation, default, default, CoverFailure.None,
                        "Cover assets admitted after the editing intent changed; exact recovery receipt retained."),
                        "Cover.Edit.IntentChanged");
                }
                RememberComplete(complete);
                profiles[id] = complete.Content;
                AcceptEffective(complete.Content);
                RefreshAssetHolds(id, current: true);
                // Queue the exact pair with the cover operation. A later save can then
                // capture the pair but must wait for this operation before touching JSON.
                EnqueueCoverProfileSave(complete, operation.Value, admission.Working, image);
                Publish(complete.Content, null, null, saves[id].State);
                return new ProfileCoverEditResult(true, operation,
                    complete.Content.Revision, saves[id].State, CoverFailure.None);
            }
        }
        catch (OperationCanceledException)
        {
            return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                false, operation, default, default, CoverFailure.Cancelled,
                "Cover request cancelled; any entered operation retains its receipt."),
                "Cover.Edit.Cancelled");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return CoverResultPresentation.Edit(new ProfileCoverEditResult(
                false, operation, default, default, CoverFailure.None, e.Message),
                ExceptionPresentation.For(e));
        }
        finally
        {
            attempt?.Dispose();
            lock (gate) coverAdmissions.Remove(id);
            admission.Gate.Release();
        }
    }
}
