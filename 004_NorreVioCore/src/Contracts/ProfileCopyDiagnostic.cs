/*
 * Defines copy diagnostics and a source validation that holds them; ValidSource is a shared
 * instance with no diagnostics.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record ProfileCopyDiagnostic(ProfileCopyIssue Code, string Detail, AssetReference? Asset = null, SlotLocation? Location = null, Guid? SlotId = null, Guid? VariantId = null);

public sealed record ProfileCopySourceValidation(ImmutableArray<ProfileCopyDiagnostic> Diagnostics)
{
    public static ProfileCopySourceValidation ValidSource { get; } = new([]);
    /// <summary>
    /// IsDefault is checked first because IsEmpty throws on a default array; a default array counts
    /// as invalid.
    /// </summary>
    public bool Valid => !Diagnostics.IsDefault && Diagnostics.IsEmpty;
}
