/*
 * Builds the display values for the profile portability screens. It covers messages keyed under a
 * "Portability." prefix, operation and title lookups, labels derived from enum names, and
 * newline-joined diagnostic lists. Most members return object, so a caller may receive a
 * LocalizedMessage, an IssueCopy, a PresentationTextDisplay or a plain string.
 * PresentationTextDisplay defers rendering until ToString and falls back to canonical text
 * whenever localization cannot be applied safely.
 */
namespace NorreVio.Desktop.Studio;

using NorreVio.Core.Contracts;
using NorreVio.Localization;

internal static class PortabilityText
{
    /// <summary>
    /// The suffix is appended to the prefix, so "Operation.Import" becomes the key
    /// "Portability.Operation.Import", and the arguments pass through unchanged.
    /// </summary>
    internal static LocalizedMessage T(string suffix, params object[] args)
        => new("Portability." + suffix, args);

    /// <summary>
    /// Pairs a canonical fallback string with the prefixed localized message built by T.
    /// </summary>
    internal static IssueCopy C(string suffix, string canonical, params object[] args)
        => new(canonical, T(suffix, args));

    /// <summary>
    /// Matching is exact and case-sensitive. Several identities share one key, for example "Export"
    /// and "Profile7Export" both map to Operation.Export.
    /// </summary>
    internal static object Operation(string identity)
        => identity switch
        {
            "Import" => T("Operation.Import"),
            "Export" or "Profile7Export" => T("Operation.Export"),
            "Cover" or "ProfileCover1" => T("Operation.Cover"),
            "Duplicate" or "ProfileDuplicate" => T("Operation.Duplicate"),
            "Delete" => T("Operation.Delete"),
            "Remove cover" => T("Operation.RemoveCover"),
            "Replace cover" => T("Operation.ReplaceCover"),
            "Repair Candidate timeout" => T("Operation.RepairTimeout"),
            "Repair Candidate" => T("Operation.Repair"),
            "Clear Candidate binding" => T("Operation.ClearBinding"),
            "Replace Candidate audio" => T("Operation.ReplaceAudio"),
            "Move chosen Candidate Slot, preserving its Variants" => T("Operation.MoveSlot"),
            "Abandon Candidate" => T("Operation.Abandon"),
            _ => UnknownOperation(identity),
        };

    /// <summary>
    /// An unmapped identity is not an error: it is traced as a warning and the raw identity string
    /// is shown instead.
    /// </summary>
    private static object UnknownOperation(string identity)
    {
        System.Diagnostics.Trace.TraceWarning(
            "L10N:portability-operation-display-missing: {0}",
            identity);
        return identity;
    }

    /// <summary>
    /// An unmatched kind gets no localized key, and only the string conversion to IssueCopy is
    /// applied, so "Rename" would give "Rename Profile".
    /// </summary>
    internal static IssueCopy Title(string kind)
        => kind switch
        {
            "Cover" => C("Title.Cover", "Edit cover"),
            "Export" => C("Title.Export", "Export Profile"),
            "Import" => C("Title.Import", "Import Profile"),
            "Duplicate" => C("Title.Duplicate", "Duplicate Profile"),
            "Delete" => C("Title.Delete", "Delete Profile"),
            _ => (IssueCopy)(kind + " Profile"),
        };

    /// <summary>
    /// Keys come from the enum member's name, so renaming a member changes the lookup key.
    /// </summary>
    internal static object Commit(CommitOutcome value) => T("Commit." + value);
    internal static object Phase(ImportCandidatePhase value) => T("Phase." + value);
    /// <summary>
    /// A null value yields an empty string rather than a display wrapper.
    /// </summary>
    internal static object CoverDetail(PresentationText? value)
        => value is null ? "" : new PresentationTextDisplay(value);
    internal static object Health(CoverHealth value) => T("Health." + value);
    /// <summary>
    /// A null state yields an empty string, and otherwise the key is built from the underlying
    /// enum's name.
    /// </summary>
    internal static object Save(SaveState? value)
        => value is null ? "" : T("Save." + value.Value);
    internal static object Exception(Exception error)
        => new PresentationTextDisplay(ExceptionPresentation.For(error));

    /// <summary>
    /// Every draft diagnostic is created as WriteFailed, whatever the suffix is. The IssueCopy
    /// arguments are spread into an object array for the presentation text.
    /// </summary>
    internal static ProfileCopyDiagnostic CopyDraft(
        string suffix,
        string canonical,
        params IssueCopy[] args)
        => ProfileCopyPresentation.Attach(
            new ProfileCopyDiagnostic(ProfileCopyIssue.WriteFailed, canonical),
            PresentationText.Text(
                "Portability." + suffix,
                canonical,
                [.. args.Cast<object>()]));

    /// <summary>
    /// Each diagnostic becomes its code joined by ": " to its rendered presentation, and those
    /// entries are joined with newlines.
    /// </summary>
    internal static object CopyDiagnostics(
        IEnumerable<ProfileCopyDiagnostic> values)
        => WorkspaceText.Join(
            "\n",
            values.Select(v => WorkspaceText.Join(
                ": ",
                v.Code,
                new PresentationTextDisplay(
                    ProfileCopyPresentation.For(v)))).ToArray());

    internal static object ImportDiagnostics(
        IEnumerable<ImportDiagnostic> values)
        => WorkspaceText.Join(
            "\n",
            values.Select(v => WorkspaceText.Join(
                ": ",
                v.Code,
                new PresentationTextDisplay(
                    PortabilityResultPresentation.For(v)))).ToArray());

    /// <summary>
    /// Prepending "" forces the localized label through ToString, which gives the text part of a
    /// file-dialog filter.
    /// </summary>
    internal static string ProfileFilter
        => ("" + T("Picker.Profile") + "|*.cvo");

    /// <summary>
    /// Produces two filter entries: image files with three extensions, then all files.
    /// </summary>
    internal static string CoverFilter
        => ("" + T("Picker.Image") + "|*.png;*.jpg;*.jpeg|" + T("Picker.AllFiles") + "|*.*");
}

/// <summary>
/// Holds a PresentationText and renders it with whatever localization is current when ToString is
/// called, not when the wrapper is created.
/// </summary>
internal sealed record PresentationTextDisplay(PresentationText Value)
{
    public override string ToString()
        => Render(Value);

    /// <summary>
    /// The canonical text is returned in three cases: there is no key, a fingerprint is present but
    /// no longer matches the key's definition, or any argument cannot be converted. Otherwise the
    /// localized text is looked up with the canonical text as fallback.
    /// </summary>
    internal static string Render(PresentationText value)
    {
        if (value.Key is null) return value.Canonical;
        var fingerprint = value.DefinitionFingerprint;
        if (fingerprint is not null
            && !MessageDefinition.Matches(value.Key, fingerprint))
        {
            return value.Canonical;
        }
        var arguments = new object?[value.Arguments.Length];
        for (var i = 0; i < arguments.Length; i++)
        {
            if (!Argument(value.Arguments[i], out arguments[i]))
                return value.Canonical;
        }
        return LocalizationService.Current.TextOrCanonical(
            value.Key,
            value.Canonical,
            arguments);
    }

    /// <summary>
    /// Converts one argument into a form safe for formatting. Primitives pass through as they are
    /// and nested presentation values are rendered recursively. Returning false makes the whole
    /// message fall back to its canonical text.
    /// </summary>
    private static bool Argument(object? value, out object? result)
    {
        switch (value)
        {
            case null:
            case string:
            case int:
            case long:
            case decimal:
            case double:
                result = value;
                return true;
            case PresentationText nested:
                result = Render(nested);
                return true;
            // Truncation avoids splitting a surrogate pair. With a limit of 5 and "abcd😀x", index
            // 4 holds the high surrogate, so the length drops to 4 and the result is "abcd". A
            // limit of 0 or less falls through to the default case and fails.
            case PresentationTextLimit { MaximumLength: > 0 } bounded:
                var source = Render(bounded.Value);
                var length = Math.Min(source.Length, bounded.MaximumLength);
                if (length < source.Length && char.IsHighSurrogate(source[length - 1]))
                    length--;
                result = source[..length];
                return true;
            case IssueCopy issue:
                // Falls back to the canonical text only if the display's ToString returns null.
                result = issue.Display.ToString() ?? issue.Canonical;
                return true;
            // Each item is converted by the same rules. A single unsupported item fails the whole
            // sequence, and with it the enclosing message.
            case PresentationTextSequence { Values.Length: var count } sequence:
                var items = new object?[count];
                for (var i = 0; i < count; i++)
                {
                    if (!Argument(sequence.Values[i], out items[i]))
                    {
                        result = null;
                        return false;
                    }
                }
                result = string.Join(sequence.Separator, items);
                return true;
            default:
                result = null;
                return false;
        }
    }
}
