/*
 * Duplicates a captured Profile while holding `portabilityOrder`. It reassesses the capture, then
 * hands the source to one of four stores, picked by which source format the assessment carries.
 * Each store calls back into `PrepareCapture`, which approves one target under `gate` and reserves
 * its name. The store's result is then mapped: not committed gives diagnostics, committed without
 * approval is uncertain, and otherwise the new Profile is published in its format or registered in
 * session state. Every exit releases the order, the name reservation and the captured assets, then
 * schedules portability recovery.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Application-facing runtime, editor, and persistence coordination.</summary>
public sealed partial class ApplicationSession : IAsyncDisposable
{
    private async Task<ProfileDuplicateResult> DuplicateCaptureAsync(
        CopyCapture capture,
        Guid profileId,
        Func<ProfileCopyNames> names,
        ProfileCopyWorkOrder work)
    {
        // Cancels when either the capture or the work order is cancelled; `using` disposes it on
        // every exit.
        using var serial = CancellationTokenSource.CreateLinkedTokenSource(
            capture.Token, work.Cancellation);
        // `reserved` and `approved` are written by `PrepareCapture` and read by the result mapping
        // and the finally.
        string? reserved = null;
        var approved = false;
        NorreVio.Core.Contracts.ProfileCopyDiagnostic? approvalIssue = null;
        // Starts as the capture's earlier readiness so the catch blocks still have an assessment
        // if reassessment never ran.
        var assessment = capture.Readiness;
        var portabilityOrderHeld = false;

        // The store calls this with a proposed target before registering it; false vetoes the
        // target and leaves the reason in `approvalIssue`, and the first failing check wins.
        bool PrepareCapture(ProfileDocument target)
        {
            lock (gate)
            {
                // A second call after an approval is refused and reported as a source change, so
                // at most one target per duplicate is approved.
                if (approved
                    || !CopySourceCurrent(assessment.Source)
                    || serial.IsCancellationRequested)
                {
                    approvalIssue = ProfileCopyPresentation.Diagnostic(
                        "ProfileCopy.RegistrationSourceChanged",
                        ProfileCopyIssue.SourceChanged,
                        "The source revision or lifetime changed before registration.");
                    return false;
                }
                if (!CopyAudioCurrent(capture))
                {
                    approvalIssue = ProfileCopyPresentation.Diagnostic(
                        "ProfileCopy.RegistrationAudioChanged",
                        ProfileCopyIssue.EvidenceChanged,
                        "The captured complete Audio proof changed before registration; request a new copy.");
                    return false;
                }
                // The target is refused if it reuses the source id or any id already known to the
                // session, or if it fails validation against empty settings.
                if (target.Id == profileId
                    || profiles.ContainsKey(target.Id)
                    || portabilityProfiles6.ContainsKey(target.Id)
                    || ConfigurationValidation.Error(target,
                        ApplicationSettings.Empty) is not null)
                {
                    approvalIssue = ProfileCopyPresentation.Diagnostic(
                        "ProfileCopy.DuplicateInvalid",
                        ProfileCopyIssue.InvalidStructure,
                        "The proposed duplicate identity or structure is invalid.");
                    return false;
                }
                // The name is compared case-insensitively against effective names and is also
                // checked against names reserved by other duplicates still in flight.
                if (PortabilityNamesLocked().EffectiveNames.Values.Any(name =>
                        StringComparer.OrdinalIgnoreCase.Equals(name, target.Name))
                    || duplicateNames.Contains(target.Name))
                {
                    approvalIssue = ProfileCopyPresentation.Diagnostic(
                        "ProfileCopy.DuplicateName",
                        ProfileCopyIssue.NameConflict,
                        "The proposed duplicate name is no longer available.");
                    return false;
                }
                // Approval and reservation happen together under the lock; the finally removes the
                // reservation whether or not registration succeeded.
                approved = true;
                reserved = target.Name;
                duplicateNames.Add(target.Name);
                return true;
            }
        }

        try
        {
            // `portabilityOrderHeld` is set only after the wait succeeds, so the finally releases
            // only an order actually acquired; a cancelled wait lands in the cancellation catch.
            await portabilityOrder.WaitAsync(serial.Token).ConfigureAwait(false);
            portabilityOrderHeld = true;
            // Reassesses inside the order, replacing the captured readiness for every later step
            // and result.
            assessment = await AssessCapturedCopyAsync(capture, serial.Token,
                work.Progress).ConfigureAwait(false);
            if (!assessment.Ready)
            {
                return ProfileCopyPresentation.AttachResult(new ProfileDuplicateResult(
                        assessment,
                        CommitOutcome.NotCommitted,
                        null,
                        "The complete Profile could not be copied; inspect its diagnostics."),
                    "ProfileCopy.InspectDiagnostics");
            }

            ProfileDuplicateWrite write;
            // Format precedence is 8, then 7, then 6, then the base store; the first three pass
            // the target's `Content` to `PrepareCapture`.
            if (assessment.Source8 is not null)
            {
                write = await ((IProfile8PortabilityStore)ApplicationStore8)
                    .DuplicateAsync(assessment.Source8,
                        names, target => PrepareCapture(target.Content), work.Progress,
                        serial.Token).ConfigureAwait(false);
            }
            else if (assessment.Source7 is not null)
            {
                write = await ((IProfile7PortabilityStore)ApplicationStore7)
                    .DuplicateAsync(assessment.Source7,
                        names, target => PrepareCapture(target.Content), work.Progress,
                        serial.Token).ConfigureAwait(false);
            }
            else if (assessment.Source6 is not null)
            {
                write = await Portability6
                    .DuplicateAsync(assessment.Source6,
                        names, target => PrepareCapture(target.Content), work.Progress,
                        serial.Token).ConfigureAwait(false);
            }
            else
            {
                write = await duplicateStore.DuplicateAsync(assessment.Source,
                    names, PrepareCapture, work.Progress,
                    serial.Token).ConfigureAwait(false);
            }
            var result = write;
            if (result.Outcome != CommitOutcome.Committed)
            {
                // A default `Diagnostics` array is not enumerated and counts as no store issues.
                var issues = result.Diagnostics.IsDefault
                    ? ImmutableArray<NorreVio.Core.Contracts.ProfileCopyDiagnostic>.Empty
                    : LocateCopyIssues(assessment.Source, result.Diagnostics)
                        .ToImmutableArray();
                if (approvalIssue is not null)
                {
                    issues = issues.Add(approvalIssue);
                }
                // When neither the store nor the approval callback gave a reason, a storage
                // failure is added, worded from `Detail` when the store supplied one.
                if (issues.IsEmpty)
                {
                    issues =
                    [
                        result.Detail is null
                            ? ProfileCopyPresentation.Diagnostic(
                                "ProfileCopy.NotRegistered",
                                ProfileCopyIssue.StorageFailure,
                                "The complete duplicate was not durably registered.")
                            : ProfileCopyPresentation.Attach(
                                new NorreVio.Core.Contracts.ProfileCopyDiagnostic(
                                    ProfileCopyIssue.StorageFailure,
                                    result.Detail),
                                ProfileCopyPresentation.For(result))
                    ];
                }
                return ProfileCopyPresentation.Carry(result,
                    new ProfileDuplicateResult(assessment with
                    {
                        Diagnostics = assessment.Diagnostics.AddRange(issues)
                    }, result.Outcome, null, result.Detail)
                    {
                        DestinationProfileId = result.DestinationProfileId
                    });
            }
            // The store reported a commit, but no target was approved here or no Profile came
            // back, so the outcome is reported as `Uncertain` rather than `Committed`.
            if (!approved || result.Profile is null)
            {
                return ProfileCopyPresentation.AttachResult(
                    new ProfileDuplicateResult(assessment,
                        CommitOutcome.Uncertain,
                        null,
                        "The store reported registration without the exact approved Profile result."),
                    "ProfileCopy.UnapprovedResult");
            }
            var profile = result.Profile;
            lock (gate)
            {
                // While closing, the durable registration stands but is not published or selected;
                // the format-specific results are still returned.
                if (closing)
                {
                    return ProfileCopyPresentation.AttachResult(
                        new ProfileDuplicateResult(assessment,
                            result.Outcome, profile,
                            "The captured Profile was registered durably; the closing session could not select it for editing.")
                        {
                            Profile6 = result.Profile6,
                            Profile7 = result.Profile7,
                            Profile8 = result.Profile8,
                            DestinationProfileId = result.DestinationProfileId
                        }, "ProfileCopy.ClosingSelection");
                }
                // For portable formats 8, 7 and 6 the Profile is handed to the matching
                // `PublishPortability` call and returned without touching the base Profile maps.
                if (result.Profile8 is { } profile8)
                {
                    PublishPortability8(profile8, false);
                    return ProfileCopyPresentation.Carry(result,
                        new ProfileDuplicateResult(assessment,
                            result.Outcome, profile, result.Detail)
                        {
                            Profile8 = profile8,
                            DestinationProfileId = result.DestinationProfileId
                        });
                }
                if (result.Profile7 is { } profile7)
                {
                    PublishPortability7(profile7, false);
                    return ProfileCopyPresentation.Carry(result,
                        new ProfileDuplicateResult(assessment,
                            result.Outcome, profile, result.Detail)
                        {
                            Profile7 = profile7,
                            DestinationProfileId = result.DestinationProfileId
                        });
                }
                if (result.Profile6 is { } profile6)
                {
                    PublishPortability6(profile6, true);
                    return ProfileCopyPresentation.Carry(result,
                        new ProfileDuplicateResult(assessment,
                            result.Outcome, profile, result.Detail)
                        {
                            Profile6 = profile6
                        });
                }
                // For the base format the Profile is entered into every session map. Its save
                // queue is created and marked loaded at the Profile's revision, and publication
                // starts as accepted at that same revision.
                profiles.Add(profile.Id, profile);
                saves.Add(profile.Id, NewQueue(profile.Id));
                saves[profile.Id].Loaded(profile.Revision, result.Detail);
                effectiveProfiles.Add(profile.Id, profile);
                profilePublication.Add(profile.Id,
                    new ProfilePublicationState(profile.Revision,
                        profile.Revision, ProfileValidationStatus.Accepted));
                // Asset holds and configuration are refreshed before the new Profile is selected
                // for editing and published with its save state.
                RefreshAssetHolds(profile.Id);
                Configure(profile);
                SelectForEditing(profile.Id);
                Publish(profile,
                    durability: saves[profile.Id].State);
                return ProfileCopyPresentation.Carry(result,
                    new ProfileDuplicateResult(assessment,
                        result.Outcome, profile, result.Detail));
            }
        }
        catch (OperationCanceledException)
            when (serial.IsCancellationRequested)
        {
            return new ProfileDuplicateResult(assessment with
            {
                Diagnostics = assessment.Diagnostics.Add(
                    ProfileCopyPresentation.Diagnostic(
                        "ProfileCopy.DuplicateCancelled",
                        ProfileCopyIssue.Cancelled,
                        "Profile duplication was cancelled.")
                )
            }, CommitOutcome.NotCommitted, null, null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return ProfileCopyPresentation.AttachResult(
                new ProfileDuplicateResult(assessment with
                {
                    Diagnostics = assessment.Diagnostics.Add(
                        ProfileCopyPresentation.Attach(new NorreVio.Core.Contracts.ProfileCopyDiagnostic(
                            ProfileCopyIssue.StorageFailure,
                            error.Message),
                        NorreVio.Core.Contracts.ExceptionPresentation.For(error)))
                }, approved ? CommitOutcome.Uncertain : CommitOutcome.NotCommitted, null, error.Message),
                NorreVio.Core.Contracts.ExceptionPresentation.For(error));
        }
        finally
        {
            // The cleanup runs on every exit, and the captured reads and holds are released only
            // after the name reservation is dropped.
            if (portabilityOrderHeld)
            {
                portabilityOrder.Release();
            }
            lock (gate)
            {
                if (reserved is not null)
                {
                    duplicateNames.Remove(reserved);
                }
            }
            ReleaseAssets(capture.Reads);
            ReleaseAssets(capture.Held);
            ScheduleAutomaticPortabilityRecovery();
        }
    }
}
