/*
 * A recording service lists input endpoints and creates captures; each capture operation reports
 * state through the callback given at creation and offers Stop, Cancel and a Completion task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IAudioRecordingService
{
	IReadOnlyList<RecordingEndpoint> EnumerateInputs();
	IAudioRecordingOperation CreateRecording(RecordingCaptureRequest request,
		Action<RecordingCaptureState> changed);
}

public interface IAudioRecordingOperation
{
	RecordingCaptureRequest Request { get; }
	RecordingCaptureState State { get; }
	void Stop();
	void Cancel();
	Task<RecordingCaptureResult> Completion { get; }
}
