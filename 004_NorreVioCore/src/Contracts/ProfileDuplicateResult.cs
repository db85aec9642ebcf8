/*
 * Builds the result of a profile copy and keeps localisable text beside diagnostics, writes and
 * results without adding fields to them. The text lives in weak tables keyed by object identity,
 * so each Attach call ties text to one exact instance, and Carry moves it onto a new instance.
 * When nothing was attached, lookups fall back to raw text built from the canonical detail.
 */
namespace NorreVio.Core.Contracts;

using System.Runtime.CompilerServices;
using NorreVio.Core.Domain;
public sealed record ProfileDuplicateResult(ProfileCopyReadiness Readiness,
    CommitOutcome Outcome,
    ProfileDocument? Profile = null,
    string? Detail = null)
{
    public ProfileCopyReadiness Readiness { get; init; } = Readiness;
    public CommitOutcome Outcome { get; init; } = Outcome;
    public ProfileDocument? Profile { get; init; } = Profile;
    public string? Detail { get; init; } = Detail;
    public Guid? DestinationProfileId { get; init; }
    public Profile6Document? Profile6 { get; init; }
    public Profile7Document? Profile7 { get; init; }
    public Profile8Document? Profile8 { get; init; }
    /// <summary>
    /// True only when the commit succeeded and a profile was actually produced, so a successful
    /// outcome with no profile still counts as failure.
    /// </summary>
    public bool Success => Outcome == CommitOutcome.Committed && Profile is not null;
}

public static class ProfileCopyPresentation
{
    /// <summary>
    /// These tables compare keys by reference and do not keep them alive, so a record copied with a
    /// with-expression does not inherit its text.
    /// </summary>
    private static readonly ConditionalWeakTable<ProfileCopyDiagnostic, PresentationText> values = new();
    private static readonly ConditionalWeakTable<ProfileDuplicateWrite, PresentationText> writes = new();
    private static readonly ConditionalWeakTable<ProfileDuplicateResult, PresentationText> results = new();
    /// <summary>
    /// Counts every diagnostic lookup that found no attached text.
    /// </summary>
    private static long missing;
    public static long MissingPresentationCount => Interlocked.Read(ref missing);

    public static ProfileCopyDiagnostic Attach(ProfileCopyDiagnostic diagnostic, PresentationText text)
    {
        // Add throws if this exact diagnostic already has text, so text must be attached once per
        // instance.
        values.Add(diagnostic, text);
        return diagnostic;
    }

    public static ProfileCopyDiagnostic Diagnostic(string key, ProfileCopyIssue code, string canonical,
        AssetReference? asset = null, SlotLocation? location = null, Guid? slotId = null, Guid? variantId = null,
        params object[] arguments) => Attach(new ProfileCopyDiagnostic(code, canonical, asset, location,
        slotId, variantId), PresentationText.Text(key, canonical, arguments));

    public static ProfileCopyDiagnostic Carry(ProfileCopyDiagnostic source, ProfileCopyDiagnostic target)
    {
        if (values.TryGetValue(source, out PresentationText? text)) values.Add(target, text);
        return target;
    }

    public static ProfileDuplicateWrite AttachWrite(ProfileDuplicateWrite result, PresentationText? detail)
    {
        if (detail is not null) writes.Add(result, detail);
        return result;
    }

    public static ProfileDuplicateResult AttachResult(ProfileDuplicateResult result, PresentationText? detail)
    {
        if (detail is not null) results.Add(result, detail);
        return result;
    }

    /// <summary>
    /// Uses the existing Detail as the canonical string, and a result without Detail gets no text.
    /// </summary>
    public static ProfileDuplicateResult AttachResult(ProfileDuplicateResult result, string key,
        params object[] arguments) => AttachResult(result, result.Detail is null ? null
        : PresentationText.Text(key, result.Detail, arguments));

    public static ProfileDuplicateResult Carry(ProfileDuplicateWrite source, ProfileDuplicateResult target)
        => AttachResult(target, For(source));

    public static PresentationText? For(ProfileDuplicateWrite result) => result.Detail is null ? null
        : writes.TryGetValue(result, out PresentationText? text) ? text : RawDetail(result.Detail);

    public static PresentationText? For(ProfileDuplicateResult result) => result.Detail is null ? null
        : results.TryGetValue(result, out PresentationText? text) ? text : RawDetail(result.Detail);

    public static PresentationText? RawDetail(string? value) => value is null ? null : PresentationText.Raw(value);
    /// <summary>
    /// Returns whichever side is non-null. When both are present, the canonical strings are joined
    /// by one space and the parts are flattened, so joining A with B and then with C gives one
    /// sequence A, B, C rather than a nested pair.
    /// </summary>
    public static PresentationText? JoinDetail(PresentationText? first, PresentationText? next) => first is null
        ? next : next is null ? first : PresentationText.Text("ProfileCopy.DetailParts",
            first.Canonical + " " + next.Canonical,
            new PresentationTextSequence(" ", [.. DetailParts(first), .. DetailParts(next)]));

    /// <summary>
    /// Treats a value as an earlier join only when it has the join key, no fingerprint, and one
    /// space-separated sequence of at least two texts whose canonicals, joined by spaces, equal its
    /// own canonical. Anything else counts as a single part.
    /// </summary>
    private static IEnumerable<object> DetailParts(PresentationText value) =>
        value.DefinitionFingerprint is null && value.Key == "ProfileCopy.DetailParts"
        && !value.Arguments.IsDefault && value.Arguments.Length == 1
        && value.Arguments[0] is PresentationTextSequence { Separator: " ", Values.IsDefault: false } sequence
        && sequence.Values.Length >= 2 && sequence.Values.All(part => part is PresentationText)
        && string.Join(" ", sequence.Values.Cast<PresentationText>().Select(part => part.Canonical))
        == value.Canonical
            ? sequence.Values : [value];

    public static PresentationText For(ProfileCopyDiagnostic diagnostic)
    {
        if (values.TryGetValue(diagnostic, out PresentationText? text)) return text;
        // The warning is traced only on the first miss, while the counter keeps rising on every
        // later one.
        if (Interlocked.Increment(ref missing) == 1L)
            System.Diagnostics.Trace.TraceWarning("L10N:profile-copy-presentation-missing; canonical diagnostic retained.");
        return PresentationText.Raw(diagnostic.Detail);
    }
}
