/*
 * Settles an owned recording after capture ends: it awaits the capture, runs a successful capture
 * through `ApplyAudioAsync` as a new Variant, and then picks Published, Cancelled or Rejected
 * under `gate`. Failures are turned into detail text on the final `RecordingResult` instead of
 * being thrown. The task is started by `StartPreparedRecordingCore` once `Capture` is assigned.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Waits for the capture to finalize, publishes the recorded audio as a new Variant of the
    /// recording Slot and retires the owned recording.</summary>
    private async Task<RecordingResult> FinishRecordingAsync(OwnedRecording owned)
    {
        RecordingCaptureResult? capture = null;
        string? technical = null;
        try
        {
            // `Capture` is assigned before this task is started. A failed await is recorded as
            // `technical` and finishing continues.
            capture = await owned.Capture!.Completion.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            technical = "Recording capture failed: " + exception.Message;
        }
        var variantId = Guid.NewGuid();
        AssetHealth? health = null;
        try
        {
            // Only a successful capture with a source is validated. The Validating stage makes
            // `CaptureChanged` ignore later capture updates.
            if (capture is { Success: true, Source: { } source })
            {
                long generation;
                lock (gate)
                {
                    owned.CapturedGeometry = new OriginalAudioDuration(source.Frames, source.SampleRate);
                    owned.State = owned.State with { Stage = RecordingStage.Validating, Detail = "Validating the recorded audio." };
                    recordingState = owned.State;
                    generation = ProfileContextGeneration(owned.State.Target.ProfileId);
                    owned.Trace("Captured");
                    if (!closing) Publish();
                }
                // Validation runs outside the lock with the profile generation read under it, and
                // with the recording's own cancellation token.
                owned.Validation = ApplyAudioAsync(variantId, owned.State.Target, owned, null, source.Path, generation,
                    "Recording", new VariantSettings(), owned.Cancellation.Token);
                health = await owned.Validation.ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            technical ??= "Recording publication failed: " + exception.Message;
        }
        finally
        {
            // The captured source is disposed whether validation succeeded, failed or was never
            // run.
            capture?.Source?.Dispose();
        }
        lock (gate)
        {
            var published = owned.PublishedRevision is not null;
            // Cancelled only when cancellation was requested without an invalidation reason and
            // nothing was published; an invalidation yields Rejected.
            var cancelled = owned.Cancellation.IsCancellationRequested && owned.Invalidated is null && !published;
            owned.State = owned.State with
            {
                Stage = published ? RecordingStage.Published : cancelled ? RecordingStage.Cancelled : RecordingStage.Rejected,
                Detail = published ? health?.Detail : owned.Invalidated ?? health?.Detail ?? capture?.State.Detail ?? technical,
                VariantId = published ? variantId : null,
            };
            recordingState = owned.State;
            owned.Trace(owned.State.Stage.ToString(), owned.PublishedRevision);
            // Ownership is cleared only if no other recording has replaced this one.
            if (ReferenceEquals(ownedRecording, owned)) ownedRecording = null;
            owned.Cancellation.Dispose();
            var profileId = owned.State.Target.ProfileId;
            if (!closing) Publish(profiles.GetValueOrDefault(profileId));
            return new RecordingResult(owned.State, owned.PublishedRevision, saves.GetValueOrDefault(profileId)?.State)
            {
                TechnicalFailure = technical,
                CaptureFailure = capture is { Success: false } ? capture.State.Detail : null,
                Lifecycle = owned.Lifecycle.ToArray(),
            };
        }
    }
}
