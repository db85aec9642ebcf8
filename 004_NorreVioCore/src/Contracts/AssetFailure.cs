/*
 * Six reasons an audio asset can fail; FileMissing is zero, the default.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public enum AssetFailure
{
	FileMissing,
	FileUnreadable,
	UnsupportedFormat,
	DecodeFailed,
	InvalidAudioData,
	OriginalDurationExceeded
}
