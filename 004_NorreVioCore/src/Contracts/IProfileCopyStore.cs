/*
 * Declares an async check of whether a profile document can serve as a copy source.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IProfileCopyStore
{
    Task<ProfileCopySourceValidation> ValidateCopySourceAsync(ProfileDocument source,
        CancellationToken cancellation = default);
}
