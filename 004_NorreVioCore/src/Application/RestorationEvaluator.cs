/*
 * Decides whether a stored restoration intent can be restored. It checks the intent against the
 * profile store, the caller's eligibility callback and the host's availability. Each method runs
 * its checks in a fixed order, and the first one that fails decides the result. The profile is
 * read twice, before and after the callback, so a change made while awaiting is reported as
 * ExternalChange. Evidence is null in any result given before the first store read; later results
 * carry the first or latest evidence read.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public static class RestorationEvaluator
{
    /// <summary>
    /// Handles intents pinned to format 6 profiles whose store status is Profile6Current.
    /// </summary>
    public static async Task<RestorationEvaluation> EvaluateAsync(
        ApplicationSettings settings,
        bool settingsDurable,
        IRestorationProfileStore store, bool hostAvailable,
        Func<Profile6Document, Task<bool>> effectiveEligibility,
        Func<bool> stillCurrent,
        CancellationToken cancellation = default)
    {
        // This is tested before the intent, so non-durable settings report
        // SettingsPendingOrUncertain even when no intent exists.
        if (!settingsDurable)
            return new RestorationEvaluation(
                RestorationEligibility.SettingsPendingOrUncertain, null);
        RestorationIntent? intent = settings.RestoreIntent;
        if (intent is null)
            return new RestorationEvaluation(RestorationEligibility.NoIntent, null);
        // Validation runs only once an intent exists, so invalid settings without an intent still
        // report NoIntent.
        if (ConfigurationValidation.Error(settings) is not null)
            return new RestorationEvaluation(
                RestorationEligibility.SettingsPendingOrUncertain, null);
        RestorationProfileEvidence first = await store
            .ReadRestorationProfileAsync(intent.ProfileId, cancellation)
            .ConfigureAwait(false);
        // Any await can let the caller's state move on. A false stillCurrent after the read
        // reports ExternalChange with the evidence just read.
        if (!stillCurrent())
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, first);
        // Every non-current status maps to a specific eligibility, and any status not listed here
        // falls to Unavailable.
        if (first.Status != RestorationProfileStatus.Profile6Current)
            return new RestorationEvaluation(first.Status switch
            {
                RestorationProfileStatus.MissingProfile =>
                    RestorationEligibility.MissingRegisteredProfile,
                RestorationProfileStatus.LegacyRequiresMigration =>
                    RestorationEligibility.RequiresMigration,
                RestorationProfileStatus.Ambiguous =>
                    RestorationEligibility.MigrationUnresolved,
                RestorationProfileStatus.Unrecoverable =>
                    RestorationEligibility.InvalidProfile,
                RestorationProfileStatus.VanishedBeforeCommit =>
                    RestorationEligibility.ExternalChange,
                _ => RestorationEligibility.Unavailable
            }, first);
        // The pattern both requires stored format 6 with a Profile6Document and binds it as
        // profile. The intent must also pin format 6.
        if (first is not
            {
                FormatVersion: 6,
                Profile: Profile6Document profile
            } ||
            intent.ProfileFormatVersion != 6)
            return new RestorationEvaluation(RestorationEligibility.FormatMismatch, first);
        // A wrong id or a malformed hash reports InvalidProfile before the revision or hash
        // comparisons can report StaleRevision or HashMismatch.
        if (profile.Content.Id != intent.ProfileId ||
            !Settings3Validation.ValidHash(first.Sha256))
            return new RestorationEvaluation(RestorationEligibility.InvalidProfile, first);
        if (profile.Content.Revision != intent.ProfileRevision)
            return new RestorationEvaluation(RestorationEligibility.StaleRevision, first);
        if (first.Sha256 != intent.ProfileSha256)
            return new RestorationEvaluation(RestorationEligibility.HashMismatch, first);
        // A profile is empty only when it has neither pages nor independent slots. One independent
        // slot is enough to pass.
        if (profile.Content.Pages.Length == 0 &&
            profile.Content.IndependentSlots.Length == 0)
            return new RestorationEvaluation(RestorationEligibility.EmptyProfile, first);
        if (!await effectiveEligibility(profile).ConfigureAwait(false))
            return new RestorationEvaluation(
                RestorationEligibility.IneligibleEffectiveProfile, first);
        // The second read detects a replacement made during the callback, but this variant
        // compares only the status and Sha256 with the first read.
        RestorationProfileEvidence latest = await store
            .ReadRestorationProfileAsync(intent.ProfileId, cancellation)
            .ConfigureAwait(false);
        if (!stillCurrent() ||
            latest.Status != RestorationProfileStatus.Profile6Current ||
            latest.Sha256 != first.Sha256)
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, latest);
        // With zero pages the result is IndependentOnly, whatever the host state. With pages, a
        // visible overlay and no host, it is HostUnavailable; otherwise it is ExactProfile6.
        RestorationEligibility eligibility = profile.Content.Pages.Length == 0
            ? RestorationEligibility.IndependentOnly
            : intent.OverlayVisible && !hostAvailable
                ? RestorationEligibility.HostUnavailable
                : RestorationEligibility.ExactProfile6;
        return new RestorationEvaluation(eligibility, latest);
    }

    /// <summary>
    /// Versioned counterpart for format 6, 7 or 8 profiles. It adds operating-mode and adoption
    /// gates, polls cancellation as ExternalChange, and requires Loaded status. It compares reads
    /// with SameVersionedPin and reports ineligibility only after the reread.
    /// </summary>
    public static async Task<RestorationEvaluation> EvaluateVersionedAsync(
        ApplicationSettings settings, bool settingsDurable,
        IRestorationProfileStore store, bool hostAvailable,
        Func<CompleteApplicationProfile, Task<bool>> effectiveEligibility,
        Func<bool> stillCurrent,
        CancellationToken cancellation = default)
    {
        if (!settingsDurable)
            return new RestorationEvaluation(
                RestorationEligibility.SettingsPendingOrUncertain, null);
        RestorationIntent? intent = settings.RestoreIntent;
        if (intent is null)
            return new RestorationEvaluation(RestorationEligibility.NoIntent, null);
        // Example: schema revision 5 with mode Unknown returns UnknownOperatingMode before
        // validation runs, while schema revision 8 skips this check.
        if (settings.SettingsSchemaRevision is >= 4 and <= 7 &&
            intent.OperatingMode == ProfileOperatingMode.Unknown)
            return new RestorationEvaluation(
                RestorationEligibility.UnknownOperatingMode, null);
        if (ConfigurationValidation.Error(settings) is not null)
            return new RestorationEvaluation(
                RestorationEligibility.SettingsPendingOrUncertain, null);
        // Example: schema revision 3 with an intent at format 7 returns AdoptionRequired without
        // touching the store.
        if (settings.SettingsSchemaRevision is >= 3 and <= 7 &&
            intent.ProfileFormatVersion != 8)
            return new RestorationEvaluation(RestorationEligibility.AdoptionRequired, null);
        // Cancellation is checked rather than thrown here and reported as ExternalChange, with
        // null evidence because nothing has been read yet.
        if (cancellation.IsCancellationRequested || !stillCurrent())
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, null);
        RestorationProfileEvidence first = await store.ReadRestorationProfileAsync(
            intent.ProfileId, cancellation).ConfigureAwait(false);
        if (cancellation.IsCancellationRequested || !stillCurrent())
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, first);
        if (first.Status != RestorationProfileStatus.Loaded)
            return new RestorationEvaluation(VersionedFailure(first.Status), first);
        CompleteApplicationProfile? profile = first.Complete;
        // A missing complete profile, a mismatched id, a malformed hash and a validation error all
        // report InvalidProfile.
        if (profile is null || profile.Content.Id != intent.ProfileId ||
            !Settings3Validation.ValidHash(first.Sha256) ||
            profile.ValidationError() is not null)
            return new RestorationEvaluation(RestorationEligibility.InvalidProfile, first);
        // The format must equal the intent's pinned version rather than a fixed 6.
        if (profile.FormatVersion != intent.ProfileFormatVersion)
            return new RestorationEvaluation(RestorationEligibility.FormatMismatch, first);
        if (profile.Content.Revision != intent.ProfileRevision)
            return new RestorationEvaluation(RestorationEligibility.StaleRevision, first);
        if (first.Sha256 != intent.ProfileSha256)
            return new RestorationEvaluation(RestorationEligibility.HashMismatch, first);
        // Interaction and InactiveEditing intents may restore a profile with no pages and no
        // slots, while other modes report EmptyProfile.
        if (intent.OperatingMode is not (ProfileOperatingMode.Interaction or
            ProfileOperatingMode.InactiveEditing) && profile.Content.Pages.Length == 0 &&
            profile.Content.IndependentSlots.Length == 0)
            return new RestorationEvaluation(RestorationEligibility.EmptyProfile, first);
        // The callback's answer is held until the reread confirms the pin, so a profile that
        // changed meanwhile reports ExternalChange even if it was ineligible.
        bool eligible = await effectiveEligibility(profile).ConfigureAwait(false);
        if (cancellation.IsCancellationRequested || !stillCurrent())
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, first);
        RestorationProfileEvidence latest = await store.ReadRestorationProfileAsync(
            intent.ProfileId, cancellation).ConfigureAwait(false);
        if (cancellation.IsCancellationRequested || !stillCurrent() ||
            !SameVersionedPin(first, latest))
            return new RestorationEvaluation(RestorationEligibility.ExternalChange, latest);
        if (!eligible)
            return new RestorationEvaluation(
                RestorationEligibility.IneligibleEffectiveProfile, latest);
        // The host check is skipped when the profile's visibility is OnDemand, and a null Behavior
        // does not skip it. Formats 8 and 7 map to their own exact results, and any other format
        // maps to ExactProfile6.
        RestorationEligibility status = profile.Content.Pages.Length == 0
            ? RestorationEligibility.IndependentOnly
            : intent.OverlayVisible && !hostAvailable &&
                profile.Behavior?.Visibility != OverlayVisibility.OnDemand
                ? RestorationEligibility.HostUnavailable
                : profile.FormatVersion switch
                {
                    8 => RestorationEligibility.ExactProfile8,
                    7 => RestorationEligibility.ExactProfile7,
                    _ => RestorationEligibility.ExactProfile6
                };
        return new RestorationEvaluation(status, latest);
    }

    /// <summary>
    /// The latest read must be Loaded and valid, and must match the first read's content id,
    /// revision, format version and Sha256.
    /// </summary>
    private static bool SameVersionedPin(
        RestorationProfileEvidence first, RestorationProfileEvidence latest) =>
        latest.Status == RestorationProfileStatus.Loaded &&
        latest.Complete is { } profile &&
        profile.ValidationError() is null &&
        profile.Content.Id == first.Content.Id &&
        profile.Content.Revision == first.Content.Revision &&
        latest.FormatVersion == first.FormatVersion &&
        latest.Sha256 == first.Sha256;

    /// <summary>
    /// Loaded never reaches this mapping because the caller returns early only for other statuses.
    /// Invalid and Corrupt both become InvalidProfile, and unlisted statuses become Unavailable.
    /// </summary>
    private static RestorationEligibility VersionedFailure(
        RestorationProfileStatus status) =>
        status switch
        {
            RestorationProfileStatus.Missing =>
                RestorationEligibility.MissingRegisteredProfile,
            RestorationProfileStatus.NeedsMigration =>
                RestorationEligibility.RequiresMigration,
            RestorationProfileStatus.MigrationPending =>
                RestorationEligibility.MigrationUnresolved,
            RestorationProfileStatus.Invalid or RestorationProfileStatus.Corrupt =>
                RestorationEligibility.InvalidProfile,
            RestorationProfileStatus.VanishedBeforeCommit =>
                RestorationEligibility.ExternalChange,
            _ => RestorationEligibility.Unavailable
        };
}
