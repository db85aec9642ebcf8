/*
 * Private holder classes that bundle captured state for validation runs, workspace requests,
 * binding edits and readiness checks, each with a method used as a callback or predicate. The two
 * validation runs await their task outside the lock, then retake `session.gate` and apply the
 * result only if the session is still open, the profile still exists, and the generations and
 * document instances they captured are still current. The binding classes chain together:
 * `BindingCommit` reaches the edit through its `BindingConflictIssue`, which builds conflict
 * issues from the `BindingEdit`. The restoration and recording checks read session state under the
 * lock and do any slower work outside it.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
	private sealed partial class NameMatch
	{
		/// <summary>
		/// Names compare ordinally and ignore case.
		/// </summary>
		internal bool MatchesName(string name) =>
			System.StringComparer.OrdinalIgnoreCase.Equals(name, target.Name);
	}
	/// <summary>
	/// Every field must be set before `RunAsync`; the generations record what was current when the
	/// run was started.
	/// </summary>
	private sealed class EffectiveValidationRun
	{
		public Task<EffectiveAudioValidation> actual = default!;
		public ApplicationSession session = default!;
		public CancellationTokenSource cancellation = default!;
		public ProfileDocument candidate = default!;
		public long generation;
		public long contextGeneration;
		internal async Task RunAsync()
		{
			EffectiveAudioValidation? result = null;
			EffectiveProfileValidation? profileResult = null;
			try
			{
				// Audio validation completes first; the optional profile validation hook then runs
				// on the candidate document.
				result = await actual.ConfigureAwait(false);
				if (session.ValidateEffectiveProfile is not null)
				{
					profileResult = await session.ValidateEffectiveProfile(candidate).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
				// Cancellation from this run's own token ends the run without recording anything;
				// other cancellations reach the general handler below.
				return;
			}
			catch (Exception exception) when (exception is not OutOfMemoryException)
			{
				// Any other failure becomes a failed profile validation that carries the exception
				// text.
				profileResult = new EffectiveProfileValidation(false, $"Effective validation failed: {exception}");
			}
			lock (session.gate)
			{
				// A result is dropped when the session is closing, the profile was deleted, a
				// newer validation or context generation began, or the working document was
				// replaced by another instance.
				if (session.closing ||
					session.deletedProfiles.Contains(candidate.Id) ||
					session.effectiveValidationGeneration.GetValueOrDefault(candidate.Id) != generation ||
					session.ProfileContextGeneration(candidate.Id) != contextGeneration ||
					!ReferenceEquals(session.profiles.GetValueOrDefault(candidate.Id), candidate))
				{
					return;
				}
				session.FinishEffective(candidate, generation, contextGeneration, result!, profileResult);
				session.Publish(candidate);
			}
		}
	}
	private sealed class PublishedValidationRun
	{
		public ApplicationSession session = default!;
		public Guid id;
		public CancellationTokenSource cancellation = default!;
		public long contextGeneration;
		public ProfileDocument published = default!;
		public bool retrySave;
		public Task<EffectiveAudioValidation> task = default!;
		/// <summary>
		/// Called with `gate` held. Results that are incomplete or that the audio side no longer
		/// treats as current are ignored.
		/// </summary>
		internal void Complete(EffectiveAudioValidation result)
		{
			if (session.closing ||
				session.deletedProfiles.Contains(id) ||
				cancellation.IsCancellationRequested ||
				session.ProfileContextGeneration(id) != contextGeneration ||
				!ReferenceEquals(session.effectiveProfiles.GetValueOrDefault(id), published) ||
				!result.Complete ||
				!session.audio.IsCurrentEffectiveValidation(result))
			{
				return;
			}
			if (result.Valid)
			{
				// A valid result makes the profile usable again. A save is queued when the
				// published revision is ahead of the saved one, or when a retry was asked for
				// after a failed save.
				session.unavailableEffectiveProfiles.Remove(id);
				if (published.Revision > session.saves[id].State.CurrentRevision ||
					(retrySave && session.saves[id].State.State == SaveState.Failed))
				{
					session.EnqueueProfileSave(published);
				}
			}
			else
			{
				// An invalid result withdraws the profile and fences its context with the failure
				// detail.
				session.unavailableEffectiveProfiles.Add(id);
				session.FenceInvalidEffectiveContext(id, result.Detail ?? "Published Profile validation failed.");
			}
			// Any earlier error from a failed validation run is cleared once a result applies.
			if (session.profilePublication.TryGetValue(id, out var publication))
			{
				session.profilePublication[id] = publication with { PublishedValidationError = null };
			}
			session.Publish(session.profiles.GetValueOrDefault(id));
		}
		internal async Task RunAsync()
		{
			try
			{
				var result = await task.ConfigureAwait(false);
				lock (session.gate)
				{
					Complete(result);
				}
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
			catch (Exception exception) when (exception is not OutOfMemoryException)
			{
				// A failure is recorded only if this run's cancellation source is still the one
				// registered for the profile and the published document is unchanged.
				lock (session.gate)
				{
					if (!session.closing &&
						!cancellation.IsCancellationRequested &&
						session.ProfileContextGeneration(id) == contextGeneration &&
						session.publishedValidationCancellation.GetValueOrDefault(id) == cancellation &&
						ReferenceEquals(session.effectiveProfiles.GetValueOrDefault(id), published) &&
						session.profilePublication.TryGetValue(id, out var current))
					{
						session.profilePublication[id] = current with
						{
							PublishedValidationError = $"Published Profile {id} validation failed: {exception}"
						};
						session.Publish(session.profiles.GetValueOrDefault(id));
					}
				}
			}
		}
	}
	private sealed class WorkspaceRequest
	{
		public Guid profileId;
		public Guid requestId;
		public ApplicationSession session = default!;
		public CancellationToken cancellation;
		/// <summary>
		/// Builds a Stale workspace result that carries only the ids and the detail.
		/// </summary>
		internal ProfileWorkspaceResult Stale(string detail) => new(ProfileWorkspaceAccess.Stale, profileId, requestId, null, null, null, null, detail);
	}
	private sealed class WorkspaceRequestStep
	{
		public WorkspaceTransition transition = default!;
		public long generation;
		public WorkspaceTransition owner = default!;
		public ApplicationSession.WorkspaceRequest request = default!;
		internal Task<ProfileWorkspaceResult> OpenTarget() => request.session.OpenWorkspaceTargetAsync(request.profileId, transition);
		/// <summary>
		/// A null from the selection step means the profile was deleted and maps to a Stale result.
		/// </summary>
		internal async Task<ProfileWorkspaceResult> CompleteAsync() => await request.session.SelectProfileForEditingAsync(owner, request.profileId, request.requestId, generation, request.cancellation).ConfigureAwait(false) ?? request.Stale("The selected Workspace Profile was deleted.");
	}
	private sealed class ProfileWorkspaceScope
	{
		public Guid id;
		/// <summary>
		/// The Profile8 migration document takes precedence over the Profile7 one. The detail falls
		/// back from the explicit argument to the Profile8 migration and then to the Profile7
		/// migration.
		/// </summary>
		internal ProfileWorkspaceResult Result(ProfileWorkspaceAccess access, string? detail = null, NorreVio.Core.Contracts.Profile7MigrationResult? migration = null, NorreVio.Core.Contracts.Profile8MigrationResult? migration8 = null) => new(access, id, Guid.Empty, null, migration8?.Document is { } document8 ? new NorreVio.Core.Domain.CompleteApplicationProfile(document8) : migration?.Document is { } document7 ? new NorreVio.Core.Domain.CompleteApplicationProfile(document7) : null, migration?.Safe6, migration, detail ?? migration8?.Detail ?? migration?.Detail){ReadOnly7=migration8?.Safe7,Migration8=migration8};
		internal bool MatchesProfile(KeyValuePair<Task,Guid> p) => p.Value == id;
		internal bool MatchesProfileTask(KeyValuePair<Task,Guid> p) => p.Value == id;
		internal bool MatchesProfileEntry(KeyValuePair<Task,Guid> p) => p.Value == id;
		/// <summary>
		/// The pending predicates also require the profile's task to be unfinished.
		/// </summary>
		internal bool PendingForProfile(KeyValuePair<Task,Guid> p) => p.Value == id && !p.Key.IsCompleted;
		internal bool PendingProfileTask(KeyValuePair<Task,Guid> p) => p.Value == id && !p.Key.IsCompleted;
		internal bool PendingProfileEntry(KeyValuePair<Task,Guid> p) => p.Value == id && !p.Key.IsCompleted;
	}
	private sealed class RecordingCancellation
	{
		public OwnedRecording owned = default!;
		internal void Cancel() => owned.Capture.Cancel();
	}
	private sealed class SettingsSave
	{
		public ApplicationSession session = default!;
		public ApplicationSettings next = default!;
		public CancellationToken cancellation;
		internal Task<DocumentWrite> SaveAsync() => session.SaveSettingsSnapshotAsync(next, cancellation);
	}
	private sealed class BindingEdit
	{
		public WorkspaceBindingField field;
		public int? position;
		public WorkspaceAuthoringContext context = default!;
		public ApplicationSession session = default!;
		public Binding value = default!;
		/// <summary>
		/// Identifies the assignment this edit replaces: positions by number, independent slots by
		/// slot id, and the other fields by their fixed action label.
		/// </summary>
		internal bool Matches(BindingAssignment a) => field switch
		{
			WorkspaceBindingField.Position => a.Position == position,
			WorkspaceBindingField.IndependentSlot => a.SlotId == context.Slot?.SlotId,
			WorkspaceBindingField.PageNavigation => a.Action == "Page navigation",
			WorkspaceBindingField.HideOverlay => a.Action == "Hide Overlay",
			WorkspaceBindingField.TacticalHold => a.Action == "Tactical hold key",
			WorkspaceBindingField.TacticalNavigation => a.Action == "Tactical next Page key",
			_ => false
		};
	}
	private sealed class BindingConflictIssue
	{
		public AuthoringField location;
		public ApplicationSession.BindingEdit edit = default!;
		/// <summary>
		/// If neither side of the conflict is the edited assignment, the conflict already existed
		/// and is reported at profile publication; otherwise it is reported at the edit's field
		/// with the attempted binding.
		/// </summary>
		internal LocatedAuthoringIssue ToIssue(BindingConflict c) =>
			!edit.Matches(c.Assignment) && !edit.Matches(c.Other)
				? edit.session.Issue(edit.context, AuthoringIssueCode.BindingConflict, "Existing Profile assignments conflict. Resolve those assignments before applying this edit.", AuthoringField.ProfilePublication) with { BindingConflict=c }
				: edit.session.Issue(edit.context, AuthoringIssueCode.BindingConflict, "This key conflicts with an existing assignment. Resolve the assignment explicitly.", location) with { AttemptedBinding=edit.value, BindingConflict=c, BindingPosition=edit.position };
	}
	private sealed class BindingCommit
	{
		public ProfileDocument current = default!;
		public ProfileDocument proposed = default!;
		public ApplicationSession.BindingConflictIssue issue = default!;
		internal Guid? Apply()
		{
			switch(issue.edit.field)
			{
				case WorkspaceBindingField.Position: issue.edit.session.SetPositionBinding(current.Id,issue.edit.position!.Value,issue.edit.value); break;
				case WorkspaceBindingField.PageNavigation: issue.edit.session.SetPageBinding(current.Id,issue.edit.value); break;
				case WorkspaceBindingField.IndependentSlot: issue.edit.session.SetIndependentBinding(current.Id,RequireSlot(issue.edit.context).SlotId,issue.edit.value); break;
				// These three fields are applied by committing the whole proposed document, not
				// through a dedicated setter.
				case WorkspaceBindingField.TacticalHold: case WorkspaceBindingField.TacticalNavigation: case WorkspaceBindingField.HideOverlay: issue.edit.session.Commit(proposed); break;
			}
			return null;
		}
	}
	private sealed class SlotMatch
	{
		public SlotTarget target;
		internal bool Matches(IndependentSlotDocument s) => s.Slot.Id == target.SlotId;
	}
	private sealed class RecordingCheck
	{
		public ApplicationSession session = default!;
		public WorkspaceAuthoringContext context = default!;
		internal RecordingAvailability Inspect()
		{
			SlotTarget target;
			// Admission and slot resolution run under the lock; the recording inspection runs
			// outside it.
			lock (session.gate) { if (session.WorkspaceAdmission(context,AuthoringField.Recording) is {} blocked) return new(false,blocked.Issues[0].Detail,0,null); try { target = RequireSlot(context); } catch(ArgumentException e) { return new(false,e.Message,0,null); } }
			var availability = session.InspectRecording(target);
			// Admission is checked again afterwards; if the workspace changed meanwhile, the
			// result is forced to unavailable with the new reason.
			lock (session.gate) { if (session.WorkspaceAdmission(context,AuthoringField.Recording) is {} changed) return availability with { Available=false, Detail=changed.Issues[0].Detail }; return availability; }
		}
	}
	private sealed class AssetHealthMatch
	{
		public AssetHealth result = default!;
		internal bool Matches(VariantDocument v) => v.Id==result.VariantId;
	}
	private sealed class EffectiveIssues
	{
		public ProfileDocument profile = default!;
		/// <summary>
		/// A row counts only if it has an error and its slot still holds a variant with the same id
		/// and asset.
		/// </summary>
		internal bool IsCurrentError(EffectiveVariantValidation row)
		{
			if(row.Error is null)return false;
			var s=SlotOwnership.FindSlot(profile,new SlotTarget(profile.Id,row.Location,row.SlotId)); return s is not null&&s.Variants.Any(v=>v.Id==row.VariantId&&v.Asset==row.Asset);
		}
		/// <summary>
		/// DurationExceeded rows map to GameplayDurationExceeded; every other ineligible row maps
		/// to VariantIneligible.
		/// </summary>
		internal LocatedAuthoringIssue ToIssue(EffectiveVariantValidation row)=> new(row.Eligibility==VariantGameplayEligibility.DurationExceeded?AuthoringIssueCode.GameplayDurationExceeded:AuthoringIssueCode.VariantIneligible,row.Error!,profile.Id,profile.Revision,AuthoringField.ProfilePublication,row.PageId,new SlotTarget(profile.Id,row.Location,row.SlotId),row.VariantId,AuthoringIssueSeverity.Error,AuthoringIssueCurrentness.Current,null,row.Asset,row.SourceHealth?.Reason,null,null){OutputFrames=row.OutputFrames,SelectedFrames=row.SelectedFrames,Processing=profile.Processing};
	}
	private sealed class VariantMatch
	{
		public EffectiveVariantValidation row;
		internal bool Matches(VariantDocument v) => v.Id == row.VariantId && v.Asset == row.Asset;
	}
	private sealed class RestorationCheck
	{
		public ApplicationSession session = default!;
		public CancellationToken cancellation;
		public ApplicationSettings initial = default!;
		public RestorationContextToken? context;
		public long inputIntent;
		public Guid id;
		/// <summary>
		/// Restoration stays current only while the settings instance, restoration context and
		/// input intent sequence are unchanged and no profile is active or being cleared.
		/// </summary>
		internal bool IsCurrent() { lock(session.gate) return !session.closing && !cancellation.IsCancellationRequested && ReferenceEquals(session.settings,initial)&&session.restorationContext==context&&session.profileIntentSequence==inputIntent&&session.activeProfile is null&&session.protectiveClear is null; }
		/// <summary>
		/// Evaluated synchronously under the lock and returned as a completed task. It requires
		/// Profile8 content, a matching effective profile that is not withdrawn, no configuration
		/// error and no successor eligibility error.
		/// </summary>
		internal Task<bool> IsReadyAsync(CompleteApplicationProfile full) { lock(session.gate) { ProfileDocument? successor = null; var ready=full.Profile8 is not null&&session.effectiveProfiles.TryGetValue(full.Content.Id,out successor)&&session.CompleteProfile(successor) is {} active&&NorreVio.Core.Application.ApplicationSession.SameCompleteProfile(active,full,true)&&!session.unavailableEffectiveProfiles.Contains(full.Content.Id)&&NorreVio.Core.Domain.ConfigurationValidation.Error(successor,session.settings) is null; return Task.FromResult(ready&&session.SuccessorEligibilityError(successor!) is null); } }
		/// <summary>
		/// The same readiness test for a Profile6 document, compared through the Profile6 form and
		/// without the Profile8 requirement.
		/// </summary>
		internal Task<bool> IsReady6Async(Profile6Document full) { lock(session.gate) { ProfileDocument? successor = null; var ready=session.effectiveProfiles.TryGetValue(full.Content.Id,out successor)&&session.Complete6(successor) is {} active&&NorreVio.Core.Application.ApplicationSession.SameProfile6(active,full,true)&&!session.unavailableEffectiveProfiles.Contains(full.Content.Id)&&NorreVio.Core.Domain.ConfigurationValidation.Error(successor,session.settings) is null; return Task.FromResult(ready&&session.SuccessorEligibilityError(successor!) is null); } }
	}
}
