/*
 * Immutable records that carry command outcomes and overlay-host requests; a command result wraps
 * an OverlayView and reads its sequence and revision from it, and showing a profile pairs an
 * activation result with a visibility result.
 */
using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts {
public sealed record ApplicationCommandResult(
    ApplicationCommandDisposition Disposition,
    Guid? TargetProfileId,
    long CapturedContextGeneration,
    string DiagnosticCode,
    OverlayView Current,
    Guid? RequestId = null,
    AppearanceBase? AppearanceBase = null
) {
    /// <summary>
    /// Both derived values read through Current, so they always match the wrapped view.
    /// </summary>
    public long PublicationSequence => Current.PublicationSequence;
    public long? AcceptedEffectiveRevision => Current.EffectiveProfileRevision;
}

public sealed record ShowProfileResult(
    ApplicationCommandResult Activation,
    ApplicationCommandResult Visibility
);

public sealed record OverlayHostToken(
    Guid RegistrationId,
    long WindowGeneration
);

public sealed record OverlayHostRequest(
    Guid RequestId,
    OverlayHostToken Host,
    Guid ProfileId,
    long ContextGeneration,
    OverlayHostOperation Operation,
    AppearanceEditToken? EditorToken = null
) {
    /// <summary>
    /// Init-only and outside the positional constructor, so this stays 0 unless an object
    /// initializer sets it.
    /// </summary>
    public long RequestSequence { get; init; }
    public OverlayPresentationPurpose Purpose { get; init; }
    public bool HideAfterEditorClose { get; init; } = false;
    public bool TemporaryPresentation { get; init; } = false;
}
}
