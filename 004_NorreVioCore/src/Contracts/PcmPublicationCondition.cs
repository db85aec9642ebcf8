/*
 * Pairs an admitted PCM operation with the publication state it is expected to be in.
 */
namespace NorreVio.Core.Contracts
{
	public sealed record PcmPublicationCondition(IAdmittedPcmOperation Operation,PcmPublicationState Expected);
}
