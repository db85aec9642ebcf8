/*
 * Voice mode enum; monitoring starts cancellable playback of processed PCM by id, and push-to-talk
 * Acquire returns a disposable or null.
 */
using System;
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core;

public enum VoiceInputMode
{
	Continuous,
	PushToTalk
}

public interface IAudioMonitor
{
	IMonitoringPlayback Start(string playbackId, ProcessedPcm source);
}

public interface IMonitoringPlayback
{
	void Cancel();
}

public interface IPushToTalkInput
{
	IDisposable? Acquire(string playbackId);
}
