using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Withdraws a published Profile whose re-validation failed: it takes no input until it validates again.</summary>
    private void InvalidateEffectiveProfile(Guid id, string detail)
    {
        unavailableEffectiveProfiles.Add(id);
        FenceInvalidEffectiveContext(id, detail);
        var previous = profilePublication.GetValueOrDefault(id);
        profilePublication[id] = new(profiles.GetValueOrDefault(id)?.Revision ?? previous?.WorkingRevision ?? 0,
            effectiveProfiles.GetValueOrDefault(id)?.Revision, ProfileValidationStatus.Invalid, detail, detail)
        {
            Issues = previous?.Issues ?? [],
        };
    }
}
