/*
 * Identifies the profile version to restore, plus overlay visibility; operating mode defaults to
 * Unknown.
 */
using System;

namespace NorreVio.Core.Domain
{
	public sealed record RestorationIntent(Guid ProfileId,int ProfileFormatVersion,long ProfileRevision,string? ProfileSha256,bool OverlayVisible,ProfileOperatingMode OperatingMode=ProfileOperatingMode.Unknown);
}
