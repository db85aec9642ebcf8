/*
 * Decides at startup whether the saved restore intent can reactivate a profile. Interaction and
 * editing intents are handed to the interaction restore; other intents activate the profile and
 * may then show the overlay. Settings, restoration context and profile intent sequence are
 * snapshot under `gate`, and evaluation runs outside the lock. The local `Attached` check abandons
 * the restore whenever any snapshot has since changed.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession {
  /// <summary>
  /// Both command results are null whenever restoration stops before activation.
  /// </summary>
  private async Task<(RestorationEvaluation evaluation, ApplicationCommandResult? reactivation, ApplicationCommandResult? clear)> RestoreStartupContextAsync(CancellationToken cancellation) {
    var initial = this.settings;
    var context = restorationContext;
    var inputIntent = profileIntentSequence;
    var settingsSaved = false;
    lock (gate) {
      RequireSettings3();
      // Restoration only starts from an idle session: no active profile, no editing workspace and
      // no protective clear.
      if (!SuccessorLifecycleEnabled || activeProfile is not null || WorkspaceEditingProfile is not null || protectiveClear is not null)
        return (new(RestorationEligibility.ExternalChange), null, null);
      initial = this.settings;
      context = restorationContext;
      inputIntent = profileIntentSequence;
      // Evaluation is told the settings are saved only when their save state is `Clean`.
      settingsSaved = settingsSave.State.State == SaveState.Clean;
      // A failed successor migration for the intended profile blocks restoration as
      // `MigrationUnresolved`.
      if (initial.RestoreIntent is { } initialIntent
          && successorMigrations.TryGetValue(initialIntent.ProfileId, out var initialMigration)
          && !initialMigration.Success)
        return (new(
          RestorationEligibility.MigrationUnresolved), null, null);
    }
    RestorationEvaluation evaluation;
    try {
      // Profile8 sessions use the versioned evaluator with successor readiness; otherwise the
      // Profile6 readiness check is used. Both reuse `Attached` to stop when the session moves on.
      evaluation = Profile8LifecycleEnabled
        ? await RestorationEvaluator.EvaluateVersionedAsync(
            initial, settingsSaved, (IRestorationProfileStore)store,
            overlayHostAvailability == OverlayHostAvailability.Available,
            LoadSuccessorReadinessAsync, () => Attached(inputIntent), cancellation)
          .ConfigureAwait(false)
        : await RestorationEvaluator.EvaluateAsync(
            initial, settingsSaved, (IRestorationProfileStore)store,
            overlayHostAvailability == OverlayHostAvailability.Available,
            LoadReadinessAsync, () => Attached(inputIntent), cancellation)
          .ConfigureAwait(false);
    } catch (Exception error) when (error is not OutOfMemoryException) {
      // An evaluation failure publishes a diagnostic and reports `Unavailable` without activating
      // anything.
      lock (gate) {
        restorationDiagnostic = "Startup restoration unavailable: " + error.Message;
        Publish(null, null, null, null, default(ImmutableArray<ProfileDocument>));
      }
      return (new(RestorationEligibility.Unavailable),
        null, null);
    }
    if (!evaluation.ProfileEligible) return (evaluation, null, null);
    // Only schema revisions 4 to 7 route Interaction and InactiveEditing intents to the
    // interaction restore. Other revisions fall through to plain activation.
    if (initial.SettingsSchemaRevision is 4 or 5 or 6 or 7
        && initial.RestoreIntent!.OperatingMode is ProfileOperatingMode.Interaction
          or ProfileOperatingMode.InactiveEditing) {
      return await RestoreStartupInteractionAsync(initial, context, evaluation,
          () => Attached(inputIntent), cancellation).ConfigureAwait(false);
    }
    var id = initial.RestoreIntent!.ProfileId;
    Task<bool> restoreTask;
    lock (gate) {
      // Activation is reserved only if nothing changed while the evaluator ran.
      if (!Attached(inputIntent))
        return (new(RestorationEligibility.ExternalChange,
          evaluation.Evidence), null, null);
      var intent = ReserveActivationRequest();
      var restore = new StartupActivation(
        initial, context, evaluation.Evidence,
        initial.RestoreIntent.OverlayVisible, cancellation);
      restoreTask = TrackInteraction(() => ActivateCoreAsync(id, intent, restore));
    }
    bool activated;
    try { activated = await restoreTask.ConfigureAwait(false); } catch (Exception error) when (error is not OutOfMemoryException) {
      lock (gate) { restorationDiagnostic = "Startup activation failed: " + error.Message; Publish(null, null, null, null, default(ImmutableArray<ProfileDocument>)); }
      activated = false;
    }
    ApplicationCommandResult activationResult;
    // Success needs both a true activation result and `id` still being the active profile.
    // Otherwise the activation diagnostic, the lifecycle error or a fixed fallback text is
    // reported.
    lock (gate) activationResult = CommandResult(activated && activeProfile == id
      ? ApplicationCommandDisposition.Success
      : ApplicationCommandDisposition.RestoreFailed, id,
      context.ContextGeneration,
      activated && activeProfile == id ? "RestoredProfile" : activationDiagnostic ?? lifecycleError ?? "RestorationActivationFailed");
    ApplicationCommandResult? visibility = null;
    // The overlay is requested only when the intent saved it visible and the activation reports
    // overlay eligibility. Profile8 OnDemand visibility also suppresses it; when no Profile8
    // evidence exists the comparison is with null and does not block.
    if (activated &&
        initial.RestoreIntent.OverlayVisible &&
        evaluation.Evidence?.Profile8?.Behavior
          .Visibility != OverlayVisibility.OnDemand &&
        activationResult.Current.OverlayEligibility ==
          OverlayEligibility.Eligible)
      visibility = await RequestOverlayVisibilityAsync(id,
        activationResult.Current.ContextGeneration)
      .ConfigureAwait(false);
    return (evaluation, activationResult, visibility);

    // True only while the session is open, not cancelled, still on the same settings instance,
    // context and intent sequence, and has no active profile or protective clear.
    bool Attached(long intent) {
      lock (gate) return !closing && !cancellation.IsCancellationRequested && ReferenceEquals(settings, initial)
        && restorationContext == context && profileIntentSequence == intent && activeProfile is null && protectiveClear is null;
    }
    // Ready only when the effective Profile8 document exists and matches the evaluated one. It
    // must also not be marked unavailable and must pass configuration validation and successor
    // eligibility. The answer is computed synchronously under `gate`.
    Task<bool> LoadSuccessorReadinessAsync(CompleteApplicationProfile full) {
      lock (gate) {
        ProfileDocument? successor = null;
        var ready = full.Profile8 is not null && effectiveProfiles.TryGetValue(full.Content.Id, out successor)
          && CompleteProfile(successor) is { } active && SameCompleteProfile(active, full, true)
          && !unavailableEffectiveProfiles.Contains(full.Content.Id) && ConfigurationValidation.Error(successor, settings) is null;
        return Task.FromResult(ready && SuccessorEligibilityError(successor!) is null);
      }
    }
    Task<bool> LoadReadinessAsync(Profile6Document full) {
      lock (gate) {
        ProfileDocument? successor = null;
        var ready = effectiveProfiles.TryGetValue(full.Content.Id, out successor) && Complete6(successor) is { } active
          && SameProfile6(active, full, true) && !unavailableEffectiveProfiles.Contains(full.Content.Id)
          && ConfigurationValidation.Error(successor, settings) is null;
        return Task.FromResult(ready && SuccessorEligibilityError(successor!) is null);
      }
    }
  }
}
