using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public enum GameplayAttemptDisposition
{
	AcceptedForPreparation,
	Ignored,
	Refused,
	Failed
}

/// <summary>The single shared source-audio length ceiling: 480000 frames at 48 kHz</summary>
public static class GameplayAudioLimits
{
	public const int SampleRate = 48_000;
	public const int MaximumFrames = 480_000;
}
