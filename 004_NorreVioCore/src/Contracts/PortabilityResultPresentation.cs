/*
 * Attaches localizable presentation text to portability result objects and reads it back, without
 * adding fields to the result types. Each typed overload either takes a ready PresentationText or
 * builds one from a key, the result's own Detail text and format arguments. The text is kept in a
 * weak side table keyed by the result instance. The For overloads read that table and fall back to
 * the plain Detail text, so callers must attach to the same instance they later present.
 */
namespace NorreVio.Core.Contracts;

using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;
using System.Runtime.CompilerServices;

public static class PortabilityResultPresentation
{
    /// <summary>
    /// Matches keys by reference and holds an entry only while its result object is alive, so
    /// attached text never keeps a result in memory, and an equal but separate instance finds
    /// nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PresentationText> details = [];

    /// <summary>
    /// A null detail leaves the result untouched. Otherwise ConditionalWeakTable.Add stores the
    /// text and throws if this instance already has text, so each result can be attached only once.
    /// </summary>
    private static T Attach<T>(T result, PresentationText detail) where T : class
    {
        if (detail != null)
        {
            details.Add(result, detail);
        }

        return result;
    }

    /// <summary>
    /// Null canonical text yields null even when text was attached. Otherwise attached text wins,
    /// and an unattached result gets Raw(canonical) with no key or arguments.
    /// </summary>
    private static PresentationText Resolve(object result, string canonical) =>
        canonical == null
            ? null
            : details.TryGetValue(result, out PresentationText detail)
                ? detail
                : PresentationText.Raw(canonical);

    /// <summary>
    /// Returns null when the result has no canonical text, which turns Attach into a no-op: a
    /// Detail of null leaves the result unattached, and For later returns null.
    /// </summary>
    private static PresentationText Owned(string canonical, string key, object[] arguments) =>
        canonical == null ? null : PresentationText.Text(key, canonical, arguments);

    public static ProfileExportWrite Export(ProfileExportWrite result, PresentationText detail) => Attach(result, detail);
    /// <summary>
    /// The keyed overloads take the canonical string from the result itself, so the key and
    /// arguments only label and parameterize text the result already carries.
    /// </summary>
    public static ProfileExportWrite Export(ProfileExportWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static Profile7ExportWrite Export7(Profile7ExportWrite result, PresentationText detail) => Attach(result, detail);
    public static Profile7ExportWrite Export7(Profile7ExportWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static Profile8ExportWrite Export8(Profile8ExportWrite result, PresentationText detail) => Attach(result, detail);
    public static Profile8ExportWrite Export8(Profile8ExportWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static CoverOmission Omission(CoverOmission result, PresentationText detail) => Attach(result, detail);
    public static CoverOmission Omission(CoverOmission result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    /// <summary>
    /// Recovery results accept only a prepared PresentationText.
    /// </summary>
    public static PortabilityRecoveryResult Recovery(PortabilityRecoveryResult result, PresentationText detail) => Attach(result, detail);

    public static ImportCandidateWrite Import(ImportCandidateWrite result, PresentationText detail) => Attach(result, detail);
    public static ImportCandidateWrite Import(ImportCandidateWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static Profile7ImportWrite Import7(Profile7ImportWrite result, PresentationText detail) => Attach(result, detail);
    public static Profile7ImportWrite Import7(Profile7ImportWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static Profile8ImportWrite Import8(Profile8ImportWrite result, PresentationText detail) => Attach(result, detail);
    public static Profile8ImportWrite Import8(Profile8ImportWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static ImportPromotionWrite Promotion(ImportPromotionWrite result, PresentationText detail) => Attach(result, detail);
    public static ImportPromotionWrite Promotion(ImportPromotionWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static DocumentWrite Document(DocumentWrite result, PresentationText detail) => Attach(result, detail);
    public static DocumentWrite Document(DocumentWrite result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    public static ImportDiagnostic Diagnostic(ImportDiagnostic result, PresentationText detail) => Attach(result, detail);
    public static ImportDiagnostic Diagnostic(ImportDiagnostic result, string key, params object[] arguments) => Attach(result, Owned(result.Detail, key, arguments));

    /// <summary>
    /// Unlike Owned, this builds the text even when Action is null. For still returns null in that
    /// case, because Resolve checks the canonical text first.
    /// </summary>
    internal static BindingAssignment Assignment(BindingAssignment result, string key, params object[] arguments) =>
        Attach(result, PresentationText.Text(key, result.Action, arguments));

    internal static PresentationText For(BindingAssignment result) => Resolve(result, result.Action);

    public static PresentationText For(ProfileExportWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(Profile7ExportWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(Profile8ExportWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(CoverOmission result) => Resolve(result, result.Detail);
    public static PresentationText For(PortabilityRecoveryResult result) => Resolve(result, result.Detail);
    public static PresentationText For(ImportCandidateWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(Profile7ImportWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(Profile8ImportWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(ImportPromotionWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(DocumentWrite result) => Resolve(result, result.Detail);
    public static PresentationText For(ImportDiagnostic result) => Resolve(result, result.Detail);

    /// <summary>
    /// Reports only explicitly attached text, with no Raw fallback, so callers can tell a localized
    /// diagnostic from one that carries only its Detail string.
    /// </summary>
    public static bool TryFor(ImportDiagnostic result, out PresentationText text) =>
        details.TryGetValue(result, out text);
}
