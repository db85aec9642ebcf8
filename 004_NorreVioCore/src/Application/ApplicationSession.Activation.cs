/*
 * Activates a profile: it loads the profile, revalidates under the lock the playback variants
 * whose recorded health is missing or out of date, and awaits those checks outside it. It then
 * decides again under the lock whether the request is still the newest and the profile is still
 * eligible, and only then switches the active profile and its first page. Refusals store a reason
 * in activationDiagnostic and publish, while the paths that return because the session is closing
 * leave the diagnostic unchanged.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Makes an effective Profile the active one: its Variants are validated for playback, its first Page
    /// takes input and its restoration intent is recorded where the Settings store keeps one. Only the newest
    /// activation request is admitted.</summary>
    private async Task<bool> ActivateCoreAsync(Guid id, long request, StartupActivation? restore,
        long? workspaceVersion = null, long? interactionIntent = null)
    {
        // Only a startup restore carries a cancellation token; other callers load without one.
        var cancellation = restore?.Cancellation ?? default;
        if (!await EnsureLoadedAsync(id, cancellation).ConfigureAwait(false))
        {
            lock (gate)
            {
                // The load result's detail becomes the diagnostic, falling back to
                // ProfileUnavailable when no load result exists for this id.
                activationDiagnostic = loadResults.GetValueOrDefault(id)?.Detail ?? "ProfileUnavailable";
                if (!closing) Publish();
            }
            return false;
        }
        Task<AssetHealth>[] validations;
        lock (gate)
        {
            if (closing) return false;
            // A variant is revalidated only when it has no recorded health, when its health was
            // recorded for a different asset, or when the audio service no longer treats that
            // health as current. The validation tasks are started under the lock and awaited
            // outside it.
            validations = effectiveProfiles.TryGetValue(id, out var loaded)
                ? [.. SlotOwnership.EnumerateSlots(loaded).SelectMany(s => s.Slot.Variants)
                    .Where(v => health.GetValueOrDefault((id, v.Id)) is not { } known || known.Asset != v.Asset ||
                        !audio.IsCurrentHealth(known))
                    .Select(v => ValidateLocked(id, v))]
                : [];
        }
        // While these checks are awaited other calls can change the session, so every condition is
        // read again under the lock below.
        await Task.WhenAll(validations).ConfigureAwait(false);
        lock (gate)
        {
            if (closing) return false;
            var profile = effectiveProfiles.GetValueOrDefault(id);
            // Refusals are checked in priority order, and the first match wins: deleted,
            // superseded, transition pending, another profile active, validation unavailable, then
            // configuration and successor errors. A request is superseded when it is older than
            // the accepted one, at or below the fence, not the latest issued, or when a given
            // workspace version, interaction intent or restore no longer matches.
            var refusal = deletedProfiles.Contains(id) || profile is null ? "ProfileDeleted"
                : request < acceptedActivationRequest || request <= activationRequestFence ||
                  request != activationRequestSequence ||
                  workspaceVersion is { } scope && scope != workspaceRequestGeneration ||
                  interactionIntent is { } intent && intent != interactionIntentSequence ||
                  restore is not null && !StartupActivationCurrent(restore, request) ? "ActivationSuperseded"
                : currentProfileTransition is not null ? "ProfileTransitionPending"
                : activeProfile is { } other && other != id ? "AnotherProfileActive"
                : unavailableEffectiveProfiles.Contains(id) ? "EffectiveValidationUnavailable"
                : ConfigurationValidation.Error(profile, settings) ?? SuccessorEligibilityError(profile);
            if (refusal is not null)
            {
                activationDiagnostic = refusal;
                Publish();
                return false;
            }
            // Activating the profile that is already active only accepts the request; the page,
            // the page context generation and the transition state stay unchanged.
            if (activeProfile == id)
            {
                acceptedActivationRequest = request;
                acceptedActivationIntent = acceptedProfileIntent;
                activationDiagnostic = null;
                Publish();
                return true;
            }
            // A transition is claimed for the duration of the switch and released before the new
            // state is published.
            var claim = ClaimProfileTransition(ProfileTransitionReason.Activation, id, Guid.NewGuid());
            if (Settings3Enabled) AcceptRestorationContext(id);
            activeProfile = id;
            activePage = profile!.Pages.FirstOrDefault()?.Id;
            // Bumping the generation changes what later page context tokens capture, so tokens
            // captured before differ from them; checked arithmetic throws on overflow instead of
            // wrapping.
            pageContextGeneration = checked(pageContextGeneration + 1);
            acceptedActivationRequest = request;
            acceptedActivationIntent = acceptedProfileIntent;
            activationDiagnostic = null;
            if (restore is not null) rememberedOverlayVisibility = restore.Visibility;
            audio.ResetSelectionCycles(id);
            RememberSuccessfulActivation(id);
            TrackRestorationIntent(restorationContext);
            ReleaseProfileTransition(claim);
            Publish(profiles.GetValueOrDefault(id));
        }
        return true;
    }
}
