/*
 * Immutable records describing a versioned package: its manifest with payload file entries, the
 * reason a cover image was left out, and the results of inspecting a package. A cover omission can
 * carry optional presentation text held outside the record, with its raw detail as the fallback.
 * The inspection records expose Profile7 accessors that throw NotSupportedException, with
 * presentation text attached, when the complete profile has no exact Profile7.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;
internal sealed record CvoPayload2(string Path, long Length, string Sha256, bool Required,
                                   [property: JsonConverter(typeof(CvoPayloadRoleConverter))]
                                   CvoPayloadRole Role);
internal sealed record CvoManifest2(string PackageType, int FormatVersion, int ProfileFormatVersion,
                                    Guid PackageId, string Container, string Compression, CvoPayload2[] Files);
internal sealed record CvoCoverOmission(CvoCoverOmissionReason Reason, string Detail,
                                        Core.Contracts.CoverFailure? CodecFailure = null,
                                        Guid? WorkerOperationId = null)
{
    /// <summary>
    /// The table keys on object identity, not record value equality, so two equal omissions can
    /// carry different text, and a copy made with a with-expression has none. It does not keep
    /// omissions alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CvoCoverOmission, Core.Contracts.PresentationText>
        display = new();

    internal static CvoCoverOmission WithPresentation(CvoCoverOmission value, Core.Contracts.PresentationText text)
    {
        // Add throws ArgumentException if this same instance already has text attached.
        display.Add(value, text);
        return value;
    }

    /// <summary>
    /// Falls back to the raw Detail when no text was attached.
    /// </summary>
    internal Core.Contracts.PresentationText Presentation =>
        display.TryGetValue(this, out Core.Contracts.PresentationText? text)
            ? text
            : Core.Contracts.PresentationText.Raw(Detail);

    internal string Notice => "Cover omitted: " + Detail;
}
internal sealed record CvoProfile7Inspection(CvoManifest2 Manifest, CompleteApplicationProfile CompleteSource,
                                             CompleteApplicationProfile CompleteProfile,
                                             byte[]? CoverPng, CvoCoverOmission? CoverOmission = null)
{
    /// <summary>
    /// Throws instead of returning null, so callers never see a missing Profile7.
    /// </summary>
    internal Profile7Document SourceProfile => CompleteSource.Profile7
        ?? throw Core.Contracts.ExceptionPresentation.Attach(new NotSupportedException("Exact Profile7 required."),
            Core.Contracts.PresentationText.Text("Package.Representation.Exact7", "Exact Profile7 required."));

    internal Profile7Document Profile => CompleteProfile.Profile7
        ?? throw Core.Contracts.ExceptionPresentation.Attach(new NotSupportedException("Exact Profile7 required."),
            Core.Contracts.PresentationText.Text("Package.Representation.Exact7", "Exact Profile7 required."));
}
internal sealed record CvoProfile7RequiredInspection(CvoManifest2 Manifest,
                                                     CompleteApplicationProfile CompleteProfile,
                                                     CvoArchiveReader SourceArchive, byte[]? CoverBytes)
{
    internal Profile7Document Profile => CompleteProfile.Profile7
        ?? throw Core.Contracts.ExceptionPresentation.Attach(new NotSupportedException("Exact Profile7 required."),
            Core.Contracts.PresentationText.Text("Package.Representation.Exact7", "Exact Profile7 required."));
}
