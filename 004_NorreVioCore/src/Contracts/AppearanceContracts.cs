/*
 * Defines appearance contracts as records, which compare by value. A field path names one
 * appearance field and may narrow it to a style. Each edit is a subtype of the abstract
 * AppearanceOperation, carrying exactly the values that edit needs.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// A null Style leaves the path without a style.
/// </summary>
public sealed record AppearanceFieldPath(
    AppearanceField Field,
    OverlayStyle? Style = null);

public abstract record AppearanceOperation;

public sealed record SetAppearanceStyle(OverlayStyle Style)
    : AppearanceOperation;

public sealed record SetAppearanceScale(double Scale)
    : AppearanceOperation;

public sealed record SetAppearanceOrientation(
    ListOrientation Orientation) : AppearanceOperation;

public sealed record SetAppearancePosition(NormalizedPosition Position)
    : AppearanceOperation;

public sealed record ResetCurrentAppearancePreset(
    OverlayStyle ExpectedStyle,
    int PresetVersion) : AppearanceOperation;

public sealed record SetStyleAestheticFields(
    OverlayStyle Style,
    AppearanceAestheticFields Fields) : AppearanceOperation;
