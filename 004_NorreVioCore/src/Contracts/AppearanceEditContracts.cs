/*
 * Immutable records for appearance edits: an edit token, the base state an edit starts from, and a
 * patch request whose revision, base token and sequence fields correspond to that base.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Every member defaults to null, so callers can construct one naming only the fields they set.
/// </summary>
public sealed record AppearanceAestheticFields(
    string? FontFamily = null,
    double? FontSizeDip = null,
    AppearanceFontWeight? FontWeight = null,
    string? TextRgb = null,
    string? SecondaryTextRgb = null,
    string? BackgroundRgb = null,
    double? BackgroundOpacity = null,
    string? AccentRgb = null,
    string? BorderRgb = null,
    double? BorderOpacity = null,
    double? BorderWidthDip = null,
    double? CornerRadiusDip = null);
public sealed record AppearanceEditToken(
    Guid Id,
    PageContextToken PageContext,
    long EditorGeneration,
    long GeometryGeneration,
    AppearanceEditKind Kind);
public sealed record AppearanceBase(
    AppearanceEditToken EditToken,
    Guid BaseToken,
    long EffectiveRevision,
    long NextRequestSequence,
    ProfileAppearance Appearance);
/// <summary>
/// Records compare by value, so requests with identical fields, token and sequence included, are
/// equal.
/// </summary>
public sealed record AppearancePatchRequest(
    Guid ProfileId,
    long ContextGeneration,
    AppearanceEditToken EditToken,
    long ExpectedEffectiveRevision,
    Guid ApplicationIssuedBaseToken,
    long RequestSequence,
    AppearanceOperation Operation);
