/// <summary>
/// Purpose: Generation-stamped reply from the STA overlay-host task.
/// </summary>

using NorreVio.Core.Contracts;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Reports the host's actual visibility and editor state for one request, stamped with the profile
/// and context generation it answers.
/// </summary>
public sealed record OverlayHostResult(
	Guid RequestId,
	OverlayHostToken Host,
	Guid ProfileId,
	long ContextGeneration,
	bool ActualVisibility,
	bool ActualEditorOpen = false,
	long? EditorGeneration = null,
	string? FailureReason = null) {
	/// <summary>
	/// Defaults to true, so ActualVisibility counts as known unless the sender sets this false.
	/// </summary>
	public bool ActualVisibilityKnown { get; init; } = true;

	public Guid? PresentedPageId { get; init; }

	public long PresentedPageGeneration { get; init; }

	public long? PresentedProfileRevision { get; init; }
}
