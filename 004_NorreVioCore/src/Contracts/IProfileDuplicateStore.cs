/*
 * Declares profile duplication, taking callbacks that supply the current copy names and approve
 * the document to publish, plus optional progress.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IProfileDuplicateStore
{
    Task<ProfileDuplicateWrite> DuplicateAsync(ProfileDocument source,
        Func<ProfileCopyNames> currentNames,
        Func<ProfileDocument, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress = null,
        CancellationToken cancellation = default);
}
