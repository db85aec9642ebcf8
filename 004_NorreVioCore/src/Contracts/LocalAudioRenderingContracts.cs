/*
 * Two playback starters, by string id with processed PCM or by Guid id; both signatures allow a
 * null return.
 */
using System;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface ILocalAudioRenderer
{
	ILocalRenderPlayback? Start(string id, ProcessedPcm source,
		LocalOutputPreference output);
}

public interface IAudioSampleListening
{
	ILocalRenderPlayback? StartSampleListening(Guid id, LocalOutputPreference output);
}
