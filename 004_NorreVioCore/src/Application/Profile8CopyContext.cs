/*
 * Groups a working and an effective profile copy with validation status, durability, editor issues
 * and a freshness check.
 */
namespace NorreVio.Core.Application;

using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

/// <summary>
/// IsCurrent is a delegate, so each call re-evaluates freshness rather than reading a stored value.
/// </summary>
public sealed record Profile8CopyContext(
    Profile8Document Working,
    Profile8Document Effective, ProfileValidationStatus WorkingStatus, Durability Durability, ImmutableArray<ProfileCopyDiagnostic> EditorIssues, Func<bool> IsCurrent);
