/*
 * Builds four modal WPF confirmation dialogs in code, each returning true only when its
 * affirmative button is clicked. Every dialog follows the same sequence: create an owned,
 * non-resizable window sized to its content's height, merge the owner's resources, apply
 * StudioSecondaryWindow styling, bind the language, then fill it with text bound through Loc keys.
 * Closing the window, pressing Escape or Enter, or clicking the cancel-style button leaves
 * DialogResult unset, so `ShowDialog() == true` evaluates to false. The two delete dialogs are
 * also Topmost and pull themselves back in front whenever the owner window is activated while they
 * are open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;

namespace NorreVio.Desktop.Studio;

// Modal confirmations for Studio's destructive and closing actions.
internal static class StudioConfirmationDialog {
  // Confirms removal of the exact draft dragged outside the editor.
  internal static bool DeleteDraggedItem(Window owner, string kind, string label) {
    // CenterOwner positions the dialog over the owner. Topmost keeps it above other windows while
    // the user decides.
    var dialog = new Window { Owner = owner, Width = 470, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true };
    // Merging the owner's dictionary makes its Studio.* keys available to the resource references
    // set below, where the owner defines them.
    dialog.Resources.MergedDictionaries.Add(owner.Resources);
    StudioSecondaryWindow.Apply(dialog, false, true);
    Loc.BindLanguage(dialog, true);
    // Known kinds become a localized message; any other string is passed through verbatim. For
    // example, "Page" resolves to key "Confirmation.Delete.Kind.Page", while "Group" is shown as
    // the raw text "Group".
    object kindName =
        kind is "Page" or "Slot" or "Variant"
            ? new LocalizedMessage("Confirmation.Delete.Kind." + kind)
            : kind;
    Loc.Bind(dialog, Window.TitleProperty, "Confirmation.Delete.Title", kindName);
    dialog.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
    dialog.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
    AutomationProperties.SetAutomationId(dialog, "DraggedItemDeleteConfirmation");
    var panel = new StackPanel { Margin = new Thickness(22) };
    var question = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    Loc.Bind(question, TextBlock.TextProperty, "Confirmation.Delete.Question", kindName, label);
    panel.Children.Add(question);
    var consequence = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) };
    // Only "Page" and "Slot" get their own consequence text. Every other kind, including raw
    // unknown strings, falls through to the Variant consequence.
    Loc.Bind(consequence, TextBlock.TextProperty, kind == "Page" ? "Confirmation.Delete.PageConsequence" : kind == "Slot" ? "Confirmation.Delete.SlotConsequence" : "Confirmation.Delete.VariantConsequence");
    panel.Children.Add(consequence);
    var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
    // Cancel is both IsCancel and IsDefault, so Enter and Escape both decline. Only an explicit
    // click on delete confirms.
    var cancel = new Button { IsCancel = true, IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
    var delete = new Button();
    Loc.Bind(cancel, ContentControl.ContentProperty, "Confirmation.Cancel");
    Loc.Bind(delete, ContentControl.ContentProperty, "Confirmation.Delete.Action", kindName);
    cancel.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    delete.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    AutomationProperties.SetAutomationId(cancel, "CancelDraggedItemDelete");
    AutomationProperties.SetAutomationId(delete, "ConfirmDraggedItemDelete");
    row.Children.Add(cancel); row.Children.Add(delete);
    panel.Children.Add(row);
    // Assigning DialogResult closes the modal window and makes ShowDialog return true.
    delete.Click += (_, _) => { dialog.DialogResult = true; };
    dialog.Content = panel;
    // When the owner is activated, for example by a click on it while the modal is open, this
    // queues a raise and activate at Loaded priority so the dialog returns to the front. The
    // IsVisible check skips the work if the dialog has already closed before the queued callback
    // runs.
    void Refocus(object? sender, EventArgs args) =>
        dialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => {
          if (!dialog.IsVisible) return;
          NativeWindow.Raise(new System.Windows.Interop.WindowInteropHelper(dialog).Handle);
          dialog.Activate();
        });
    // The handler is attached only for the lifetime of ShowDialog. The finally block detaches it
    // whether the dialog returns normally or throws, so later owner activations never reach this
    // dialog.
    owner.Activated += Refocus;
    try { return dialog.ShowDialog() == true; }
    finally { owner.Activated -= Refocus; }
  }

  // Confirms removal of a homogeneous selection, listing up to eight names.
  internal static bool DeleteSelection(Window owner, string kind, IReadOnlyList<string> labels) {
    // Uses the same window setup and refocus behaviour as DeleteDraggedItem, with text driven by
    // the selection count.
    var dialog = new Window { Owner = owner, Width = 470, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true };
    dialog.Resources.MergedDictionaries.Add(owner.Resources);
    StudioSecondaryWindow.Apply(dialog, false, true);
    Loc.BindLanguage(dialog, true);
    // Any kind other than "Page" or "Slot" maps to the Variants count key.
    var countKey = kind switch { "Page" => "Card.Pages", "Slot" => "Card.Slots", _ => "Card.Variants" };
    // The title, question and action button all reuse this count text. For example, three page
    // labels produce ProfileText.Count("Card.Pages", 3).
    var kindName = ProfileText.Count(countKey, labels.Count);
    Loc.Bind(dialog, Window.TitleProperty, "Confirmation.DeleteSelection.Title", kindName);
    dialog.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
    dialog.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
    AutomationProperties.SetAutomationId(dialog, "SelectionDeleteConfirmation");
    var panel = new StackPanel { Margin = new Thickness(22) };
    var question = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    Loc.Bind(question, TextBlock.TextProperty, "Confirmation.DeleteSelection.Question", kindName);
    panel.Children.Add(question);
    var names = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    names.SetResourceReference(FrameworkElement.StyleProperty, "Studio.DataText");
    AutomationProperties.SetAutomationId(names, "SelectionDeleteNames");
    // Shows at most the first eight labels, one bullet per line. An empty list leaves this block
    // empty.
    names.Text = String.Join("\n", labels.Take(8).Select(label => "• " + label));
    panel.Children.Add(names);
    // Reports the hidden remainder. With 11 labels, eight are listed above and "More" is bound
    // with 11 − 8 = 3. With exactly eight labels, this block is skipped.
    if (labels.Count > 8) {
      var more = new TextBlock { TextWrapping = TextWrapping.Wrap };
      more.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
      Loc.Bind(more, TextBlock.TextProperty, "Confirmation.DeleteSelection.More", labels.Count - 8);
      panel.Children.Add(more);
    }
    var consequence = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 18) };
    // As in the single-item dialog, unknown kinds use the Variant consequence text.
    Loc.Bind(consequence, TextBlock.TextProperty, kind == "Page" ? "Confirmation.DeleteSelection.PageConsequence" : kind == "Slot" ? "Confirmation.DeleteSelection.SlotConsequence" : "Confirmation.DeleteSelection.VariantConsequence");
    panel.Children.Add(consequence);
    var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
    // Enter and Escape both cancel here too. Only the delete click returns true.
    var cancel = new Button { IsCancel = true, IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
    var delete = new Button();
    Loc.Bind(cancel, ContentControl.ContentProperty, "Confirmation.Cancel");
    Loc.Bind(delete, ContentControl.ContentProperty, "Confirmation.DeleteSelection.Action", kindName);
    cancel.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    delete.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    AutomationProperties.SetAutomationId(cancel, "CancelSelectionDelete");
    AutomationProperties.SetAutomationId(delete, "ConfirmSelectionDelete");
    row.Children.Add(cancel); row.Children.Add(delete);
    panel.Children.Add(row);
    delete.Click += (_, _) => { dialog.DialogResult = true; };
    dialog.Content = panel;
    void Refocus(object? sender, EventArgs args) =>
        dialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => {
          if (!dialog.IsVisible) return;
          NativeWindow.Raise(new System.Windows.Interop.WindowInteropHelper(dialog).Handle);
          dialog.Activate();
        });
    owner.Activated += Refocus;
    try { return dialog.ShowDialog() == true; }
    finally { owner.Activated -= Refocus; }
  }

  // Warns before closing, naming each risk that applies.
  internal static bool ExitAnyway(Window owner, bool transmission, bool ptt, bool unsaved, bool other) {
    // Wider than the delete dialogs and not Topmost. This dialog installs no owner-activation
    // refocus handler.
    var dialog = new Window { Owner = owner, Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    dialog.Resources.MergedDictionaries.Add(owner.Resources);
    StudioSecondaryWindow.Apply(dialog, false, true);
    Loc.BindLanguage(dialog, true);
    Loc.Bind(dialog, Window.TitleProperty, "Confirmation.ExitAnyway.Title");
    dialog.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
    dialog.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
    AutomationProperties.SetAutomationId(dialog, "ExitAnywayConfirmation");
    var body = new StackPanel { Margin = new Thickness(22) };
    var question = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
    Loc.Bind(question, TextBlock.TextProperty, "Confirmation.ExitAnyway.Question");
    body.Children.Add(question);
    // Appends one wrapped, localized paragraph to the body. Paragraphs appear in the order Detail
    // is called, and all of them come before the button row added later.
    void Detail(string key) {
      var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
      Loc.Bind(text, TextBlock.TextProperty, key);
      body.Children.Add(text);
    }
    // Each true flag adds its own warning line in a fixed order: transmission, push-to-talk,
    // unsaved, other. If all flags are false, only the question and the closing Details paragraph
    // appear.
    if (transmission) Detail("Confirmation.ExitAnyway.Transmission");
    if (ptt) Detail("Confirmation.ExitAnyway.PushToTalk");
    if (unsaved) Detail("Confirmation.ExitAnyway.Unsaved");
    if (other) Detail("Confirmation.ExitAnyway.Other");
    // Added unconditionally, so this paragraph is always the last text above the buttons.
    Detail("Confirmation.ExitAnyway.Details");
    var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
    // Keeping Cancel as default means an accidental Enter does not close the application's path
    // forward. Only the exit click returns true.
    var cancel = new Button { IsCancel = true, IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
    var exit = new Button();
    Loc.Bind(cancel, ContentControl.ContentProperty, "Confirmation.Cancel");
    Loc.Bind(exit, ContentControl.ContentProperty, "Confirmation.ExitAnyway.Action");
    cancel.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    exit.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
    AutomationProperties.SetAutomationId(cancel, "CancelExitAnyway");
    AutomationProperties.SetAutomationId(exit, "ConfirmExitAnyway");
    row.Children.Add(cancel); row.Children.Add(exit);
    body.Children.Add(row);
    // Sets DialogResult to true, which closes the dialog and confirms the exit.
    exit.Click += (_, _) => { dialog.DialogResult = true; };
    dialog.Content = body;
    return dialog.ShowDialog() == true;
  }

  // Asks before unapplied changes are discarded.
  internal static bool DiscardUnapplied(Window owner) {
    // Sets no Topmost flag and no automation id on the window itself; only the two buttons are
    // identified for automation.
    var dialog = new Window { Owner = owner, Width = 470, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    dialog.Resources.MergedDictionaries.Add(owner.Resources);
    StudioSecondaryWindow.Apply(dialog, false, true);
    Loc.BindLanguage(dialog, true);
    Loc.Bind(dialog, Window.TitleProperty, "Confirmation.Discard.Title");
    dialog.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
    dialog.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
    var panel = new StackPanel { Margin = new Thickness(22) };
    var question = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) };
    Loc.Bind(question, TextBlock.TextProperty, "Confirmation.Discard.Question");
    panel.Children.Add(question);
    var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
    // The "keep editing" choice is both the default and the cancel button, so Enter, Escape or
    // closing the window all keep the changes. The method returns true only when discard is
    // clicked.
    var keep = new Button { IsCancel = true, IsDefault = true, Margin = new Thickness(0, 0, 10, 0) };
    Loc.Bind(keep, ContentControl.ContentProperty, "Confirmation.Discard.KeepEditing");
    AutomationProperties.SetAutomationId(keep, "KeepUnappliedChanges");
    row.Children.Add(keep);
    var discard = new Button();
    Loc.Bind(discard, ContentControl.ContentProperty, "Confirmation.Discard.Action");
    AutomationProperties.SetAutomationId(discard, "DiscardUnappliedChanges");
    row.Children.Add(discard);
    // Setting DialogResult here ends ShowDialog with true, signalling that the caller may throw
    // the unapplied changes away.
    discard.Click += (_, _) => { dialog.DialogResult = true; };
    panel.Children.Add(row);
    dialog.Content = panel;
    return dialog.ShowDialog() == true;
  }
}
