/*
 * A text box that keeps the accepted value, set through Project, apart from the user's draft.
 * Edits mark the draft dirty and record the target that was current at the first edit. Enter or
 * loss of keyboard focus raises Committed with the draft text and that recorded target.
 * RejectDraft keeps a draft on screen with an error tooltip until the next edit, DiscardDraft, or
 * a change of target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop;

public sealed class CommitTextBox : TextBox
{
    string accepted = "", submitted = "";
    EditorTarget? context, draftContext;
    bool applying, dirty, rejected;
    /// <summary>
    /// True only when the user has edited the text and it differs from the last accepted value.
    /// </summary>
    public bool HasUncommittedDraft => dirty && Text != accepted;
    public EditorTarget? DraftTarget => draftContext;
    public string? RejectedDraftError { get; private set; }
    internal object? RejectedDraftDisplay { get; private set; }
    public event Action? DraftChanged;
    public void RejectDraft(string error) { rejected = true; dirty = true; ToolTip = RejectedDraftError = error; RejectedDraftDisplay = error; DraftChanged?.Invoke(); }
    internal void RejectDraft(string error, object display) { rejected = true; dirty = true; RejectedDraftError = error; RejectedDraftDisplay = display; Loc.BindValue(this, FrameworkElement.ToolTipProperty, display); DraftChanged?.Invoke(); }
    public event EventHandler<TextEditEventArgs>? Committed;
    public void DiscardDraft() { dirty = rejected = false; RejectedDraftError = null; RejectedDraftDisplay = null; ToolTip = null; Project(accepted, context!); DraftChanged?.Invoke(); }
    public void Project(string value, EditorTarget target)
    {
        // A new target drops any draft, rejection or error left over from the previous target.
        if (context != target) { context = target; dirty = rejected = false; submitted = value; ToolTip = null; RejectedDraftError = null; RejectedDraftDisplay = null; }
        accepted = value;
        // The text is overwritten only if it is not rejected and is either unedited or still equal
        // to the last submitted text. A newer unsubmitted edit survives an echoed value, and
        // applying stops OnTextChanged from treating this as user input.
        if (!rejected && (!dirty || Text == submitted)) { applying = true; Text = value; applying = false; dirty = false; submitted = value; }
    }
    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e); if (applying) return;
        rejected = false; ToolTip = null; RejectedDraftError = null; RejectedDraftDisplay = null;
        // The target is captured at the first edit, so a commit goes to the target the user began
        // editing.
        if (!dirty) draftContext = context;
        dirty = true; DraftChanged?.Invoke();
    }
    public void CommitDraft()
    {
        // This skips unchanged text and text equal to the accepted value. It also skips text
        // already submitted, so Enter followed by focus loss commits once.
        if (!dirty || Text == submitted || Text == accepted) return;
        submitted = Text;
        Committed?.Invoke(this, new(Text, draftContext!));
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Handled is set before the base call, so the base handler sees Enter as already handled.
        if (e.Key == Key.Enter) { CommitDraft(); e.Handled = true; }
        base.OnKeyDown(e);
    }
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { CommitDraft(); base.OnLostKeyboardFocus(e); }
}
