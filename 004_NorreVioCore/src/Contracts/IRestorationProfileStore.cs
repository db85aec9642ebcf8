/*
 * Declares an async read of restoration evidence for one profile ID.
 */
namespace NorreVio.Core.Contracts;

public interface IRestorationProfileStore
{
    Task<RestorationProfileEvidence> ReadRestorationProfileAsync(Guid profileId,
        CancellationToken cancellation = default);
}
