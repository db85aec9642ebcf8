/*
 * CreatePreview takes a task for the predecessor's retirement and a state callback, and returns an
 * operation with request, state, cancel and completion.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IAudioPreview
{
	IPreviewOperation CreatePreview(PreviewRequest request,
		Task predecessorRetired, Action<PreviewState> changed);
}

public interface IPreviewOperation
{
	PreviewRequest Request { get; }
	PreviewState State { get; }
	/// <summary>
	/// Without an argument, the outcome passed is PreviewStage.Stopped.
	/// </summary>
	void Cancel(PreviewStage outcome = PreviewStage.Stopped);
	Task<PreviewResult> Completion { get; }
}
