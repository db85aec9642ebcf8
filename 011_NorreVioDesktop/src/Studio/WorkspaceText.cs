/*
 * Builds localized display values for the studio workspace. Each key gets the "Workspace." prefix
 * and is wrapped in LocalizedMessage or LocalizedCountMessage, and those types do the formatting.
 * Operation maps fixed identity strings to message keys and falls back to a generic edit message
 * with a trace warning. The private records produce joined or direction-isolated text only when
 * ToString runs.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

internal static class WorkspaceText
{
    /// <summary>
    /// Prepends the prefix, so T("Rename.Page") becomes key "Workspace.Rename.Page", and the
    /// arguments pass through unchanged.
    /// </summary>
    internal static LocalizedMessage T(string suffix, params object[] arguments) =>
        new("Workspace." + suffix, arguments);

    /// <summary>
    /// Keeps the count apart from the other formatting arguments under the same prefixed key.
    /// </summary>
    internal static LocalizedCountMessage Count(string suffix, long count, params object[] arguments) =>
        new("Workspace." + suffix, count, arguments);

    /// <summary>
    /// These return objects rather than strings, so the text is produced when ToString runs and
    /// reflects the localization state at that moment.
    /// </summary>
    internal static object Join(string separator, params object[] parts) => new Joined(separator, parts);
    internal static object Name(string value) => new DisplayName(value);

    /// <summary>
    /// Identities must match exactly, including case and spacing. The Rename and Edit forms of a
    /// field share one key, and pairs such as "Add audio" and "Import audio" collapse to one
    /// message.
    /// </summary>
    internal static object Operation(string identity)
    {
        return identity switch
        {
            "Rename ProfileName" => T("Rename.Profile"),
            "Rename PageName" => T("Rename.Page"),
            "Rename SlotLabel" => T("Rename.Slot"),
            "Rename VariantLabel" => T("Rename.Variant"),
            "Edit ProfileName" => T("Rename.Profile"),
            "Edit PageName" => T("Rename.Page"),
            "Edit SlotLabel" => T("Rename.Slot"),
            "Edit VariantLabel" => T("Rename.Variant"),
            "Set PitchSemitones" or "Edit ProfilePitch" => T("Operation.Pitch"),
            "Edit ProfileSpeed" or "Set Speed" => T("Operation.Speed"),
            "Edit SlotGain" => T("Operation.SlotGain"),
            "Edit VariantGain" => T("Operation.VariantGain"),
            "Add Page" => T("Operation.AddPage"),
            "Delete Page" => T("Operation.DeletePage"),
            "Add Slot" => T("Operation.AddSlot"),
            "Delete Slot" => T("Operation.DeleteSlot"),
            "Add Independent Slot" => T("Operation.AddIndependent"),
            "Delete Independent Slot" => T("Operation.DeleteIndependent"),
            "Delete Variant" => T("Operation.DeleteVariant"),
            "Recheck Variant" => T("Operation.RecheckVariant"),
            "Playback policy" => T("Field.PlaybackPolicy"),
            "Selection mode" => T("Field.VariantSelection"),
            "Variant Gain mode" => T("Field.VariantGain"),
            "Replace audio" => T("Action.ReplaceAudio"),
            "Add audio" or "Import audio" => T("Operation.ImportAudio"),
            "Prepare recording" => T("Operation.PrepareRecording"),
            "Record Variant" => T("Operation.RecordVariant"),
            "Preview" => T("Action.Preview"),
            "Preview original" => T("Waveform.ListenOriginal"),
            "Trim Variant" => T("Operation.TrimVariant"),
            "Retry save" => T("Operation.RetrySave"),
            "Assign binding" => T("Operation.AssignBinding"),
            "Clear binding" => T("Operation.ClearBinding"),
            "Edit" => T("Operation.Edit"),
            _ => UnknownOperation(identity)
        };
    }

    /// <summary>
    /// Any unmatched identity still yields a usable label, the generic edit message. The identity
    /// goes to a trace warning, so a missing mapping shows up in traces instead of failing the UI.
    /// </summary>
    private static object UnknownOperation(string identity)
    {
        System.Diagnostics.Trace.TraceWarning("L10N:workspace-operation-display-missing: {0}", identity);
        return T("Operation.Edit");
    }

    /// <summary>
    /// Rebuilt on every read, giving two filter entries in label|pattern pairs separated by '|'.
    /// The first lists the audio extensions and the second matches all files.
    /// </summary>
    internal static string AudioFileFilter =>
        T("Picker.AudioFiles") + " (*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus)|*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus|" +
        T("Picker.AllFiles") + " (*.*)|*.*";

    /// <summary>
    /// Both overloads wrap whatever presentation WorkspaceMovePresentation chooses for the result
    /// in a display object.
    /// </summary>
    internal static object MoveReason(ReorderResult result) =>
        new PresentationTextDisplay(WorkspaceMovePresentation.For(result));

    internal static object MoveReason(SlotTransferResult result) =>
        new PresentationTextDisplay(WorkspaceMovePresentation.For(result));

    /// <summary>
    /// The key comes from the enum member's name, so renaming a member changes the looked-up key
    /// "Workspace.Move.Outcome.&lt;name&gt;".
    /// </summary>
    internal static object MoveDisposition(ReorderDisposition disposition) =>
        T("Move.Outcome." + disposition);

    private sealed record DisplayName(string Value)
    {
        /// <summary>
        /// In right-to-left languages the name is wrapped in first strong isolate (U+2068) and pop
        /// directional isolate (U+2069). This stops a left-to-right name from reordering the
        /// surrounding text.
        /// </summary>
        public override string ToString() =>
            LocalizationService.Current.IsRightToLeft ? "\u2068" + Value + "\u2069" : Value;
    }

    private sealed record Joined(string Separator, object[] Parts)
    {
        /// <summary>
        /// Each part's ToString runs at join time, so nested Name or message objects render with
        /// the current localization.
        /// </summary>
        public override string ToString() => string.Join(Separator, Parts.Select(p => p.ToString()));
    }
}
