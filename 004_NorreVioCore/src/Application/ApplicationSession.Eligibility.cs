/*
 * Reports what one Profile may do by reading all session state under gate in a single pass, so
 * every flag reflects the same moment.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>What the session's current state allows for one Profile: editing, activation (the refusals
    /// ActivateCoreAsync checks before a request), Page navigation, the appearance editor and its host.</summary>
    public ApplicationEligibility Eligibility(Guid profileId)
    {
        lock (gate)
        {
            var profile = effectiveProfiles.GetValueOrDefault(profileId);
            // The first matching refusal wins, in this order: deleted or no effective Profile, a
            // pending transition, a different active Profile, unavailable effective validation,
            // then configuration and successor checks; null means activation is allowed and is
            // reported as an empty string.
            var refusal = deletedProfiles.Contains(profileId) || profile is null ? "ProfileDeleted"
                : currentProfileTransition is not null ? "ProfileTransitionPending"
                : activeProfile is { } other && other != profileId ? "AnotherProfileActive"
                : unavailableEffectiveProfiles.Contains(profileId) ? "EffectiveValidationUnavailable"
                : ConfigurationValidation.Error(profile, settings) ?? SuccessorEligibilityError(profile);
            // The appearance editor needs an available overlay host; host availability is also
            // reported as a flag of its own.
            var hostAvailable = overlayHostAvailability == OverlayHostAvailability.Available;
            return new ApplicationEligibility(
                ProfileMutationAllowed(profileId),
                refusal is null,
                profile is { Pages.Length: > 0 },
                hostAvailable && AppearanceEligibilityError(profileId, AppearanceEditKind.Editor) is null,
                hostAvailable,
                refusal ?? "");
        }
    }
}
