/*
 * Hosts a repair dialog for imported Profile candidates: the user picks a candidate, then one of
 * its diagnostics, then a field, edits its value and applies it. Refresh keeps the candidate list
 * in step with the shell model, and RenderCandidate, RenderIssue and FillValue then fill the issue
 * list, the field list, the owner text and the value box in that order. Each repair captures the
 * candidate context and the user's input before awaiting a model action, and FinishRepair accepts
 * the result only if that candidate, field and text are still on screen. The refreshing, dirty and
 * abandonConsent flags are shared across these steps to tell the dialog's own selection changes
 * from the user's, keep unapplied edits and make abandoning take two clicks.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NorreVio.Core.Contracts;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Microsoft.Win32;
using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioCandidateDialog : Window
{
    readonly StudioShellViewModel model;
    /// <summary>
    /// Presentation generation this dialog belongs to; once the model's PresentationGeneration
    /// differs, Refresh and RenderCandidate drop the context and the actions are disabled.
    /// </summary>
    readonly long navigation;
    readonly ListBox candidates;
    readonly ListBox issues;
    readonly ComboBox fields;
    readonly TextBox value;
    readonly ListBox slots;
    readonly TextBlock candidateHeading, issueOwner, empty;
    readonly StackPanel candidateBody;
    readonly StackPanel slotRepairs;
    readonly Expander advancedRepairs;
    readonly TextBlock status, outcome;
    readonly WrapPanel repairs;
    readonly Button replace, clearBinding, apply, removeSlot, confirmAbandon;
    /// <summary>
    /// Captured state of the candidate being repaired; null when nothing is selected or navigation
    /// has moved on, which hides the candidate body and shows the empty text.
    /// </summary>
    ImportCandidateContext? context;
    ImportDiagnostic? diagnostic;
    Guid? renderedCandidateId;
    /// <summary>
    /// Set while the dialog changes selections or item sources itself, so those changes can be told
    /// apart from the user's.
    /// </summary>
    bool refreshing;
    /// <summary>
    /// True while the value box holds text that has not been applied or whose apply was not
    /// confirmed; it keeps Refresh from re-rendering over that text.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Once set, Refresh returns at once.
    /// </summary>
    bool closed;
    /// <summary>
    /// Localized parse or apply error; while set it overrides both the status and the outcome text.
    /// </summary>
    object? repairError;
    /// <summary>
    /// Culture used to format the value in FillValue, kept so ApplyRepairAsync parses with the same
    /// culture the text was shown in.
    /// </summary>
    System.Globalization.CultureInfo valueCulture;
    (object? Error, bool Uncertain, bool Pending, bool Dirty, Guid? Candidate)? announcedOutcome;
    /// <summary>
    /// Context for which abandonment has been armed by a first click; a second click only proceeds
    /// for the same context.
    /// </summary>
    ImportCandidateContext? abandonConsent;
    /// <summary>
    /// Task of the last queued action, so its completion can be awaited from outside.
    /// </summary>
    public Task LastAction { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Returns true when the selection change may stand: nothing is unapplied, or the user agrees
    /// to discard it. Otherwise it puts back the item that was deselected, or null if nothing was,
    /// with refreshing set, and returns false.
    /// </summary>
    bool AcceptSelection(Selector selector, SelectionChangedEventArgs e)
    {
        if (!dirty) return true;
        if (StudioConfirmationDialog.DiscardUnapplied(this)) { dirty = false; return true; }
        refreshing = true;
        try { selector.SelectedItem = e.RemovedItems.Count == 0 ? null : e.RemovedItems[0]; }
        finally { refreshing = false; }
        return false;
    }
    static TextBlock Help(object text)
    {
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8),
        };
        Loc.BindValue(block, TextBlock.TextProperty, text);
        block.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        return block;
    }
    static void WrapItems(ListBox list, string path)
    {
        // A DisplayMemberPath and an ItemTemplate cannot both be set, so the path is cleared
        // before the template is assigned.
        list.DisplayMemberPath = "";
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        if (path.Length != 0) text.SetResourceReference(StyleProperty, "Studio.DataText");
        // An empty path uses the shared repair text template; any other path binds a wrapping
        // TextBlock to that property with the data text style.
        list.ItemTemplate = path.Length == 0 ? ImportRepairText.Template(false) : new DataTemplate { VisualTree = text };
        list.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Turning off horizontal scrolling makes the items take the list width, so long text
        // wraps.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    }
    static void Identify(DependencyObject control, string id, object name)
    {
        AutomationProperties.SetAutomationId(control, id);
        Loc.BindValue(control, AutomationProperties.NameProperty, name);
    }
    static Button Button(Panel parent, string id, object label, Action action)
    {
        // Creates the button with empty text and then binds the localized label, so the label
        // follows language changes and also becomes the automation name.
        var button = StudioOperationDialog.Button(parent, id, "", action);
        ButtonText(button, label);
        return button;
    }
    static void ButtonText(Button button, object label)
    {
        // Assumes the button content is a TextBlock, as StudioOperationDialog.Button builds it.
        Loc.BindValue((TextBlock)button.Content, TextBlock.TextProperty, label);
        Loc.BindValue(button, AutomationProperties.NameProperty, label);
    }
    static void Text(TextBlock block, object text) => Loc.BindValue(block, TextBlock.TextProperty, text);
    void Changed(object? sender, EventArgs e) => Refresh();
    void Refresh()
    {
        if (closed) return;
        if (navigation != model.PresentationGeneration)
        {
            context = null;
            repairs.IsEnabled = replace.IsEnabled = clearBinding.IsEnabled = removeSlot.IsEnabled = confirmAbandon.IsEnabled = false;
            Text(outcome, ImportRepairText.T("NavigationChanged"));
            Text(status, ImportRepairText.T("NavigationChanged"));
            return;
        }
        var selected = (candidates.SelectedItem as ImportCandidate)?.Id;
        refreshing = true;
        try
        {
            var visible = model.ContentRepairCandidates;
            // Sets the ItemsSource again only when the visible candidates differ by reference from
            // the items shown, so an unchanged list keeps its scroll position and containers.
            if (!candidates.Items.Cast<object>().SequenceEqual(visible, ReferenceEqualityComparer.Instance))
                candidates.ItemsSource = visible;
            // Restores the earlier selection by Id, because after a model update the same
            // candidate can be a new object; if it is gone, the first candidate is selected.
            candidates.SelectedItem = visible.FirstOrDefault(c => c.Id == selected)
                ?? visible.FirstOrDefault();
        }
        finally { refreshing = false; }
        // Re-renders when nothing is unapplied and the selected snapshot is not the captured one;
        // with a draft open, the context is kept so the typed text survives.
        if (!dirty && (candidates.SelectedItem is not ImportCandidate visibleCandidate ||
            !ReferenceEquals(context?.Snapshot, visibleCandidate)))
            RenderCandidate();
        else if (context is { } retained)
        {
            // A draft is still rebased onto a newer snapshot when Profile, Behavior, Appearance
            // and Cover all compare equal, because the edit still applies to the same content; the
            // change clears any armed abandonment.
            var latest = model.Candidates.FirstOrDefault(c => c.Id == retained.Snapshot.Id);
            if (latest is not null && !ReferenceEquals(latest, retained.Snapshot) &&
                latest.Profile == retained.Snapshot.Profile &&
                latest.Behavior == retained.Snapshot.Behavior &&
                latest.Appearance == retained.Snapshot.Appearance &&
                latest.Cover == retained.Snapshot.Cover)
            {
                context = model.CaptureCandidate(latest.Id);
                abandonConsent = null;
                ButtonText(confirmAbandon, ImportRepairText.T("Cancel"));
            }
        }
        candidateBody.Visibility = context is null ? Visibility.Collapsed : Visibility.Visible;
        empty.Visibility = context is null ? Visibility.Visible : Visibility.Collapsed;
        RefreshResultText();
        RefreshActions();
    }
    void RefreshResultText()
    {
        // Status prefers the repair error, then the running operation's status, then empty text.
        Text(status, repairError ?? model.PortabilityOperation?.StatusCopy.Display ?? "");
        // Outcome priority: error, then Uncertain, then Pending, then Draft when dirty, then Ready
        // when a candidate is captured, otherwise empty.
        Text(outcome, repairError ?? (model.PortabilityOperation?.Uncertain is true
            ? ImportRepairText.T("Uncertain") : model.PortabilityOperation?.Pending is true
            ? ImportRepairText.T("Pending") : dirty
            ? ImportRepairText.T("Draft") : context is null ? "" : ImportRepairText.T("Ready")));
        // Binding the automation name and help text to the blocks' own Text keeps screen readers
        // in step with each later text change.
        status.SetBinding(AutomationProperties.NameProperty, new Binding("Text") { Source = status });
        outcome.SetBinding(AutomationProperties.HelpTextProperty, new Binding("Text") { Source = outcome });
        var current = (repairError, model.PortabilityOperation?.Uncertain == true,
            model.PortabilityOperation?.Pending == true, dirty, context?.Snapshot.Id);
        // Nullable tuples compare element by element, so only a change in error, uncertain,
        // pending, dirty or candidate triggers an announcement.
        if (announcedOutcome != current)
        {
            announcedOutcome = current;
            StudioAccessibility.Announce(outcome);
        }
    }
    void RenderCandidate()
    {
        if (navigation != model.PresentationGeneration)
        {
            context = null;
            return;
        }
        if (candidates.SelectedItem is not ImportCandidate candidate) { context = null; renderedCandidateId = null; issueOwner.Text = ""; issues.ItemsSource = null; return; }
        // The previous diagnostic is reused only when the same candidate is shown again, so a
        // refresh keeps the user's issue selection.
        var old = renderedCandidateId == candidate.Id ? diagnostic : null;
        renderedCandidateId = candidate.Id;
        context = model.CaptureCandidate(candidate.Id);
        candidateHeading.Text = candidate.Profile.Name;
        refreshing = true;
        issues.ItemsSource = candidate.Diagnostics;
        // Issue selection order: the diagnostic equal to the previous one, then a missing asset
        // with location, slot and variant all set (the case where audio can be replaced), then the
        // first diagnostic.
        issues.SelectedItem = candidate.Diagnostics.FirstOrDefault(d => d == old)
            ?? candidate.Diagnostics.FirstOrDefault(d => d is { Code: ImportIssue.AssetMissing, Location: not null, SlotId: not null, VariantId: not null })
            ?? candidate.Diagnostics.FirstOrDefault();
        // Cleared before RenderIssue, which sets and clears refreshing itself.
        refreshing = false;
        RenderIssue();
    }
    void RenderIssue()
    {
        diagnostic = issues.SelectedItem as ImportDiagnostic;
        // Changing issue clears any armed abandonment and resets the button label.
        abandonConsent = null;
        ButtonText(confirmAbandon, ImportRepairText.T("Cancel"));
        // The field list grows with the diagnostic: a page-local diagnostic with slot and variant
        // and no Profile8 gives 3 + 1 + 2 + 2 = 7 fields, one that carries only a profile-level
        // issue gives 3.
        var fieldNames = new List<string> { "Profile name", "Pitch", "Speed" };
        if (context?.Snapshot.Profile8 is not null) fieldNames.Add("On Demand timeout (seconds)");
        if (diagnostic?.Location is PageLocalLocation) fieldNames.Add("Page name");
        if (diagnostic?.SlotId is not null) fieldNames.AddRange(["Slot label", "Slot gain"]);
        if (diagnostic?.VariantId is not null) fieldNames.AddRange(["Variant label", "Variant gain"]);
        refreshing = true;
        fields.ItemsSource = fieldNames.Select(x => new ImportRepairText.RepairField(x)).ToArray();
        // Preselects the field the diagnostic points to; when none matches, the first field,
        // Profile name, is used.
        fields.SelectedValue = StudioDiagnosticProjection.ImportRepairField(diagnostic);
        if (fields.SelectedValue is null) fields.SelectedIndex = 0;
        // The slot list is filled only for page-local diagnostics, from that page's slots, which
        // MoveSlotAsync needs.
        slots.ItemsSource = (diagnostic?.Location as PageLocalLocation) is { } page
            ? context?.Snapshot.Profile.Pages.FirstOrDefault(p => p.Id == page.PageId)?.Slots
            : null;
        var profile = context?.Snapshot.Profile;
        var target = Target;
        var parent = profile is not null && target is not null ? SlotOwnership.FindSlot(profile, target) : null;
        var variant = parent?.Variants.FirstOrDefault(v => v.Id == diagnostic?.VariantId);
        // Binding diagnostics name their binding kind; otherwise a found slot gives a path such as
        // page name / slot label / variant label, and anything else falls back to the profile
        // owner.
        object owner = diagnostic?.HideOverlay == true
            ? new LocalizedMessage("Workspace.Binding.HideOverlay")
            : diagnostic?.TacticalHold == true ? ImportRepairText.T("Owner.TacticalHold")
            : diagnostic?.TacticalNavigation == true ? ImportRepairText.T("Owner.TacticalPage")
            : diagnostic?.PageNavigation == true ? ImportRepairText.T("Owner.Navigation")
            : parent is not null ? WorkspaceText.Join(" / ",
                diagnostic?.Location is PageLocalLocation ownerPage
                    ? (object?)profile?.Pages.FirstOrDefault(p => p.Id == ownerPage.PageId)?.Name ?? ImportRepairText.T("Owner.Page")
                    : ImportRepairText.T("Owner.Independent"),
                parent.Label, variant is null ? "" : variant.Label)
            : ImportRepairText.T("Owner.Profile");
        // When a slot is found but no variant matches, the owner path is rebuilt with just the
        // page or independent part and the slot label, so there is no empty trailing segment.
        if (parent is not null && variant is null && diagnostic?.HideOverlay != true && diagnostic?.TacticalHold != true &&
            diagnostic?.TacticalNavigation != true && diagnostic?.PageNavigation != true)
        {
            owner = WorkspaceText.Join(" / ",
                diagnostic?.Location is PageLocalLocation pageOwner
                    ? (object?)profile?.Pages.FirstOrDefault(p => p.Id == pageOwner.PageId)?.Name ?? ImportRepairText.T("Owner.Page")
                    : ImportRepairText.T("Owner.Independent"),
                parent.Label);
        }
        Text(issueOwner, owner);
        Loc.BindValue(issueOwner, AutomationProperties.NameProperty, owner);
        refreshing = false;
        FillValue();
        RefreshActions();
    }
    /// <summary>
    /// A target exists only when there is a context and the diagnostic has both a location and a
    /// slot Id.
    /// </summary>
    SlotTarget? Target => context is not null && diagnostic?.Location is { } location && diagnostic.SlotId is { } slot
        ? new SlotTarget(context.Snapshot.Profile.Id, location, slot) : null;
    void FillValue()
    {
        if (context is null) return;
        var profile = context.Snapshot.Profile;
        var slot = Target is { } target ? SlotOwnership.FindSlot(profile, target) : null;
        var variant = slot?.Variants.FirstOrDefault(v => v.Id == diagnostic?.VariantId);
        refreshing = true;
        // Culture is taken each time the value is filled, so a language change between fill and
        // apply cannot change how the text is parsed.
        valueCulture = LocalizationService.Current.Culture;
        repairError = null;
        Loc.BindValue(value, AutomationProperties.HelpTextProperty,
            fields.SelectedValue as string == "On Demand timeout (seconds)" ? ImportRepairText.T("TimeoutHelp") : "");
        // Numbers use the captured culture; pitch and speed keep one decimal, so 1.25 shows as
        // "1.3" (and as "1,3" in a comma culture); an unset variant gain shows as empty.
        value.Text = (fields.SelectedValue as string) switch
        {
            "On Demand timeout (seconds)" => StudioTimeoutText.FormatExact(
                context.Snapshot.Behavior.OnDemandTimeoutMilliseconds, valueCulture),
            "Profile name" => profile.Name,
            "Pitch" => profile.Processing.PitchSemitones.ToString("0.0", valueCulture),
            "Speed" => profile.Processing.Speed.ToString("0.0", valueCulture),
            "Page name" => profile.Pages.FirstOrDefault(p => p.Id == (diagnostic?.Location as PageLocalLocation)?.PageId)?.Name ?? "",
            "Slot label" => slot?.Label ?? "",
            "Slot gain" => slot?.Defaults.Gain.ToString(valueCulture) ?? "",
            "Variant label" => variant?.Label ?? "",
            "Variant gain" => variant?.Settings.Gain?.ToString(valueCulture) ?? "",
            _ => "",
        };
        // Numeric fields stay left-to-right even under a right-to-left culture, so signs and
        // digits keep their order.
        if (fields.SelectedValue as string is "Pitch" or "Speed" or "Slot gain" or "Variant gain" or "On Demand timeout (seconds)")
            value.FlowDirection = FlowDirection.LeftToRight;
        else
            value.ClearValue(FrameworkElement.FlowDirectionProperty);
        refreshing = false;
        // A fresh fill matches the snapshot, so the value is not dirty.
        dirty = false;
        RefreshResultText();
    }
    void Queue(Func<Task> work) => LastAction = Observe(work);
    /// <summary>
    /// Catches all exceptions except out-of-memory, shows the full exception text in the status,
    /// reports the failure to the model and marks the outcome as Failed, so a queued action never
    /// leaves an unobserved faulted task.
    /// </summary>
    async Task Observe(Func<Task> work)
    {
        try { await work(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            status.Text = exception.ToString();
            model.ReportPresentationFailure(
                IssueCopy.Text("Studio.Notice.ImportedChangeFailed", "The imported Profile change could not be applied."),
                exception);
            Text(outcome, ImportRepairText.T("Failed"));
        }
    }
    public async Task ApplyRepairAsync()
    {
        if (context is not { } captured) return;
        if (fields.SelectedValue is not string field) return;
        // Text, target, variant and page are read before any await, so the edit uses what was on
        // screen when the user applied it.
        var text = value.Text;
        var target = Target;
        var variantId = diagnostic?.VariantId;
        var pageId = (diagnostic?.Location as PageLocalLocation)?.PageId;
        // The timeout needs a Behavior record to edit, so it goes through its own parse and its
        // own Behavior edit instead of the Profile edit below.
        if (field == "On Demand timeout (seconds)" && captured.Snapshot.Behavior is { } behavior)
        {
            // A parse failure keeps the text as a draft and shows the parser's error in both the
            // outcome and the box's help text, instead of sending an edit.
            if (!StudioTimeoutText.TryParseExact(text, valueCulture, out var milliseconds, out _, out var error))
            {
                repairError = ImportRepairText.T("TimeoutError", error);
                dirty = true;
                Loc.BindValue(value, AutomationProperties.HelpTextProperty, repairError);
                Refresh();
                return;
            }
            repairError = null;
            Loc.BindValue(value, AutomationProperties.HelpTextProperty, ImportRepairText.T("TimeoutHelp"));
            var timeoutOperation = await model.CandidateActionAsync(captured, session =>
                session.EditImportCandidateBehaviorAsync(captured, behavior with { OnDemandTimeoutMilliseconds = milliseconds }),
                "Repair Candidate timeout");
            FinishRepair(timeoutOperation, captured, field, text);
            return;
        }
        var parsed = 0f;
        // Pitch, speed and slot gain always need a number; variant gain needs one only when
        // non-blank. Non-finite values such as NaN or Infinity are refused like unparsable text.
        if ((field is "Pitch" or "Speed" or "Slot gain" || field == "Variant gain" && !string.IsNullOrWhiteSpace(text)) &&
            (!float.TryParse(text, System.Globalization.NumberStyles.Float, valueCulture, out parsed) || !float.IsFinite(parsed)))
        {
            repairError = ImportRepairText.T("NumberError", ImportRepairText.Field(field));
            dirty = true;
            Refresh();
            return;
        }
        repairError = null;
        // Edits one field through a record copy; pitch and speed are quantized, and slot and
        // variant fields are rewritten through WithSlot for the diagnostic's target; a field that
        // does not match leaves the profile unchanged.
        var operation = await model.CandidateActionAsync(captured, session =>
            session.EditImportCandidateAsync(captured, p => field switch
            {
                "Profile name" => p with { Name = text },
                "Pitch" => p with { Processing = p.Processing with { PitchSemitones = ProfileProcessingEdit.Quantize(parsed) } },
                "Speed" => p with { Processing = p.Processing with { Speed = ProfileProcessingEdit.Quantize(parsed) } },
                "Page name" => p with { Pages = p.Pages.Select(x => x.Id == pageId ? x with { Name = text } : x).ToImmutableArray() },
                _ when target is not null => WithSlot(p, target, s => field switch
                {
                    "Slot label" => s with { Label = text },
                    "Slot gain" => s with { Defaults = s.Defaults with { Gain = parsed } },
                    "Variant label" => s with { Variants = s.Variants.Select(v => v.Id == variantId ? v with { Label = text } : v).ToImmutableArray() },
                    "Variant gain" => s with { Variants = s.Variants.Select(v => v.Id == variantId ? v with
                        { Settings = v.Settings with { Gain = string.IsNullOrWhiteSpace(text) ? null : parsed } } : v).ToImmutableArray() },
                    _ => s,
                }),
                _ => p,
            }),
            "Repair Candidate");
        FinishRepair(operation, captured, field, text);
    }
    void FinishRepair(StudioPortabilityOperation result, ImportCandidateContext captured,
        string field, string text)
    {
        // The result only changes this dialog's state when the same candidate, field and text are
        // still shown; if the user moved on during the await, only Refresh runs.
        if (context?.Snapshot.Id == captured.Snapshot.Id &&
            fields.SelectedValue as string == field && value.Text == text)
        {
            // The draft stays dirty unless the action completed without failure or cancellation,
            // and then the error says the change is unconfirmed.
            dirty = !result.CandidateActionCompleted || result.Failure is not null ||
                result.Cancelled;
            repairError = dirty ? ImportRepairText.T("UnconfirmedChange") : null;
            // Recaptures the context only when the returned candidate is, by reference, the one
            // the model now holds, so a newer model state is not replaced by an older result.
            if (result.Failure is null &&
                result.CandidateAfterAction is { } after &&
                ReferenceEquals(after,
                    model.Candidates.FirstOrDefault(c => c.Id == after.Id)))
            {
                if (!ReferenceEquals(context?.Snapshot, after))
                {
                    abandonConsent = null;
                    ButtonText(confirmAbandon, ImportRepairText.T("Cancel"));
                }
                context = model.CaptureCandidate(after.Id);
            }
            // On success the value box is refilled from the new snapshot, which also clears dirty.
            if (!dirty) FillValue();
        }
        Refresh();
    }
    public async Task ClearBindingAsync()
    {
        // Clears the binding named by the first matching flag, in this order: page navigation,
        // tactical hold, tactical navigation, hide overlay, position, independent slot; a
        // diagnostic with none leaves the profile unchanged.
        if (context is not { } captured || diagnostic is not { } d) return;
        await model.CandidateActionAsync(captured, session => session.EditImportCandidateAsync(captured, p =>
        {
            if (d.PageNavigation)
                return p with
                {
                    NextPageBinding = null,
                    TacticalKeys = captured.Snapshot.Profile8 is null ? p.TacticalKeys : OverlayKeyBindings.Tactical(p),
                };
            if (d.TacticalHold && OverlayKeyBindings.Tactical(p) is { } hold)
                return p with { TacticalKeys = hold with { Hold = null } };
            if (d.TacticalNavigation && OverlayKeyBindings.Tactical(p) is { } navigation)
                return p with { TacticalKeys = navigation with { Navigation = null } };
            if (d.HideOverlay)
                return p with { HideOverlayBinding = null };
            if (d.Position is { } position)
                return p with { PositionBindings = p.PositionBindings.Remove(position) };
            // Only independent slots carry a direct binding; page-local or slot-less diagnostics
            // leave the profile unchanged.
            if (d.Location is not IndependentLocation || d.SlotId is not { } slot) return p;
            return p with { IndependentSlots = p.IndependentSlots.Select(x => x.Slot.Id != slot ? x : x with { DirectBinding = null }).ToImmutableArray() };
        }), "Clear Candidate binding");
        Refresh();
    }
    public async Task ReplaceWavAsync()
    {
        // Replacing audio needs a slot target and a variant, the shape of the missing-asset
        // diagnostic RenderCandidate prefers.
        if (context is not { } captured || Target is not { } target || diagnostic?.VariantId is not { } variant)
            return;
        var picker = new OpenFileDialog
        {
            Title = ImportRepairText.T("ReplaceTitle").ToString(),
            Filter = WorkspaceText.AudioFileFilter,
            CheckFileExists = true,
        };
        // The dialog is modal to this window; cancelling it sends no action.
        if (picker.ShowDialog(this) == true)
            await model.CandidateActionAsync(captured, session => session.ReplaceImportAssetAsync(captured, target, variant, picker.FileName),
                "Replace Candidate audio");
    }
    public async Task MoveSlotAsync()
    {
        // Moving needs a selected slot from the page-local slot list and a page-local diagnostic.
        if (context is not { } captured || slots.SelectedItem is not SlotDocument slot ||
            diagnostic?.Location is not PageLocalLocation page) return;
        // The new page is numbered one past the page count, so with three pages it is named as
        // page 4; it holds the chosen slot with its variants.
        var newPage = new PageDocument(Guid.NewGuid(),
            ImportRepairText.T("RecoveredPage", captured.Snapshot.Profile.Pages.Length + 1).ToString(), [slot]);
        await model.CandidateActionAsync(captured, session => session.EditImportCandidateAsync(captured,
            p => p with { Pages = [.. p.Pages.Select(x => x.Id == page.PageId ? x with
                { Slots = x.Slots.RemoveAll(v => v.Id == slot.Id) } : x), newPage] }),
            "Move chosen Candidate Slot, preserving its Variants");
        Refresh();
    }
    public async Task AbandonAsync()
    {
        if (context is not { } captured) return;
        // The first click arms consent for this context and changes the button to a confirmation
        // naming the profile; only a second click while the same context is captured abandons it.
        if (abandonConsent != captured)
        {
            abandonConsent = captured;
            ButtonText(confirmAbandon, ImportRepairText.T("ConfirmCancel", captured.Snapshot.Profile.Name));
            return;
        }
        abandonConsent = null;
        await model.CandidateActionAsync(captured, async session =>
        {
            var result = await session.AbandonImportCandidateAsync(captured);
            // Any outcome other than Committed is raised as an exception carrying the outcome and
            // detail, so the model action reports a failure.
            if (result.Outcome is not CommitOutcome.Committed)
                throw new InvalidOperationException($"{result.Outcome}: {result.Detail}");
        }, "Abandon Candidate");
    }
    /// <summary>
    /// Applies the edit to the one slot the target names: inside the matching page for page-local
    /// targets, otherwise inside the independent slot wrapper; every other page and slot is kept as
    /// it was.
    /// </summary>
    static ProfileDocument WithSlot(ProfileDocument profile, SlotTarget target, Func<SlotDocument, SlotDocument> edit) =>
        target.Location is PageLocalLocation page
            ? profile with { Pages = [.. profile.Pages.Select(p => p.Id != page.PageId ? p : p with
            { Slots = [.. p.Slots.Select(s => s.Id != target.SlotId ? s : edit(s))] })] }
            : profile with { IndependentSlots = [.. profile.IndependentSlots.Select(s =>
                s.Slot.Id != target.SlotId ? s : s with { Slot = edit(s.Slot) })] };
}
