/*
 * Pairs a playback identifier with its current stage as an immutable value.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed record PlaybackSnapshot(Guid Id, PlaybackStage Stage);
