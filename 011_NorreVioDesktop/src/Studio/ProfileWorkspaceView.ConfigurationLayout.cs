/*
 * Lays out the studio's configuration area: switching between the bindings and processing tabs,
 * arranging the overlay key fields in a responsive grid, and sizing the bottom band and the
 * binding lists from measured content scaled by textScale. ApplyConfigurationLayout is the main
 * pass. It rebuilds the processing band, places the profile and behavior regions side by side or
 * stacked, rearranges the behavior options, then calls ApplyBottomHeight and splits the height
 * between the two binding lists. The variant toolbar switches to an overflow menu when its buttons
 * don't fit. It is checked again on size change, on menu close and on localization revision
 * changes; DisposeVariantToolbarLocalization removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
	void ConfigurationTabChecked(object sender, RoutedEventArgs e)
	{
		// The processing radio maps to index 1 and any other sender maps to 0.
		var tab = ConfigurationProcessingTab is { } processing && sender == processing ? 1 : 0;
		// While a tab is being applied programmatically, or when the tab is unchanged, only the
		// index is recorded.
		if (applyingTab || tab == configurationTab)
		{
			configurationTab = tab;
			return;
		}
		configurationTab = tab;
		if (!IsLoaded)
		{
			ShowConfigurationTab(arrangement == WorkspaceArrangement.Tabbed);
			return;
		}
		// Closes the binding feedback popup and cancels any running key capture before the tab
		// changes.
		BindingFeedback.IsOpen = false;
		if (model.Keyboard.Capturing)
		{
			model.CancelBindingCapture();
			RefreshStatus();
		}
		ShowConfigurationTab(arrangement == WorkspaceArrangement.Tabbed);
		// UpdateLayout runs first so ApplyConfigurationLayout reads the actual sizes of the newly
		// shown tab.
		UpdateLayout();
		ApplyConfigurationLayout();
	}
	void ShowConfigurationTabFor(bool processingTarget)
	{
		// Does nothing outside the Tabbed arrangement, and forces a layout pass only when the
		// radio actually changes.
		if (arrangement != WorkspaceArrangement.Tabbed)
			return;
		var radio = processingTarget ? ConfigurationProcessingTab : ConfigurationBindingsTab;
		if (radio.IsChecked != true)
		{
			radio.IsChecked = true;
			UpdateLayout();
		}
	}
	static bool InProcessingTab(WorkspaceBindingField kind) => kind is WorkspaceBindingField.PageNavigation or
		WorkspaceBindingField.TacticalHold or WorkspaceBindingField.TacticalNavigation or WorkspaceBindingField.HideOverlay;
	void ApplySideBottomHeight()
	{
		// Collapses the bottom row of the body and lifts the height limits; ApplyBottomHeight uses
		// this for the UltraWide and Tabbed arrangements.
		WorkspaceBody.RowDefinitions[2].Height = new(0);
		BottomConfigurationScroll.MaxHeight = double.PositiveInfinity;
		BottomConfiguration.RowDefinitions[0].Height = GridLength.Auto;
		BottomConfiguration.MinHeight = 0;
	}
	void BuildTacticalKeyControls()
	{
		overlayKeyOptions = new() { Margin = new(0, 2, 0, 0) };
		// Five columns alternate content and gaps, with content at 0, 2 and 4;
		// ApplyOverlayKeyLayout sets the widths and positions.
		for (var c = 0; c < 5; c++)
			overlayKeyOptions.ColumnDefinitions.Add(new());
		for (var r = 0; r < 3; r++)
			overlayKeyOptions.RowDefinitions.Add(new() { Height = GridLength.Auto });
		var fields = new[] { conventionalPageField, tacticalHoldField, tacticalPageField, hideOverlayField };
		foreach (var field in fields)
		{
			field.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			overlayKeyOptions.Children.Add(field);
		}
		AutomationProperties.SetAutomationId(conventionalPageField, "ConventionalPageBinding");
		AutomationProperties.SetAutomationId(tacticalHoldField, "TacticalHoldBinding");
		AutomationProperties.SetAutomationId(tacticalPageField, "TacticalPageBinding");
		AutomationProperties.SetAutomationId(hideOverlayField, "HideOverlayBinding");
		BehaviorFields.Children.Add(overlayKeyOptions);
	}
	void ProjectTacticalKeyControls(bool editable)
	{
		var publication = model.BehaviorPublication;
		// Tactical mode requires OnDemand visibility with the tactical mouse enabled; a null
		// publication counts as conventional.
		var tactical = publication is null ? false : publication.Working.Visibility == OverlayVisibility.OnDemand && publication.Working.TacticalMouseEnabled;
		var shown = (!tactical, tactical);
		// Any change in which binding set is shown cancels key capture; the first call only
		// records the state, because shownOverlayBindings is still null.
		if (shownOverlayBindings is { } previous && (previous.Item1 != shown.Item1 || previous.Item2 != shown.Item2))
			model.CancelBindingCapture();
		shownOverlayBindings = shown;
		conventionalPageField.Visibility = tactical ? Visibility.Collapsed : Visibility.Visible;
		tacticalHoldField.Visibility = tacticalPageField.Visibility = tactical ? Visibility.Visible : Visibility.Collapsed;
		ApplyOverlayKeyLayout();
	}
	void ApplyOverlayKeyLayout()
	{
		if (overlayKeyOptions is null)
			return;
		var visible = new[] { conventionalPageField, tacticalHoldField, tacticalPageField, hideOverlayField }
			.Where(f => f.Visibility == Visibility.Visible).ToArray();
		// Each field needs 120 × textScale plus a 12 gap, and one gap is added to the available
		// width because n columns have n − 1 gaps. For example, width 400 at scale 1 gives 412 /
		// 132 = 3 columns, capped by the number of visible fields and never below 1.
		var pixel = 120 * textScale;
		var gap = 12;
		var available = Math.Max(0, BehaviorRegion.ActualWidth - BehaviorRegion.Padding.Left - BehaviorRegion.Padding.Right) + gap;
		var columns = Math.Clamp((int)(available / (pixel + gap)), 1, Math.Min(3, visible.Length));
		for (var i = 0; i < 5; i++)
			overlayKeyOptions.ColumnDefinitions[i].Width = i >= columns * 2 - 1 ? new(0) : i % 2 == 1 ? new(gap) : new(1, GridUnitType.Star);
		for (var i = 0; i < visible.Length; i++)
		{
			Grid.SetColumnSpan(visible[i], 1);
			// Fields fill row by row; three fields in two columns land at (0,0), (2,0) and (0,1).
			Grid.SetColumn(visible[i], i % columns * 2);
			Grid.SetRow(visible[i], i / columns);
		}
	}
	void RefreshTacticalBindingRows(IEnumerable<BindingRow> rows)
	{
		void Project(ContentControl field, WorkspaceBindingField kind)
		{
			var row = rows.FirstOrDefault(r => r.Kind == kind);
			// The copy made by with relabels only this projection and leaves the source row as it
			// was.
			if (row is not null && kind == WorkspaceBindingField.PageNavigation) row = row with { OwnerLabel = "Conventional · Next Page" };
			// Content is rebuilt only when the row differs by Equals, so an unchanged row keeps
			// its existing controls.
			if (!Equals(field.Tag, row))
			{
				field.Tag = row;
				field.Content = row is null ? null : CreateInlineBindingRow(row);
			}
		}
		Project(conventionalPageField, WorkspaceBindingField.PageNavigation);
		Project(tacticalHoldField, WorkspaceBindingField.TacticalHold);
		Project(tacticalPageField, WorkspaceBindingField.TacticalNavigation);
		Project(hideOverlayField, WorkspaceBindingField.HideOverlay);
	}
	void ApplyConfigurationLayout()
	{
		// Runs only when the column count is not 1, so after the single-column conversion later
		// passes skip it.
		if (processingBand.ColumnDefinitions.Count != 1)
		{
			processingBand.ColumnDefinitions.Clear();
			processingBand.RowDefinitions.Clear();
			processingBand.ColumnDefinitions.Add(new());
			for (var i = 0; i < processingGroups.Count; i++)
			{
				processingBand.RowDefinitions.Add(new() { Height = GridLength.Auto });
				Grid.SetColumn(processingGroups[i], 0);
				Grid.SetRow(processingGroups[i], i);
				processingGroups[i].Margin = new(0, 0, 0, 3);
			}
		}
		effectivePitch!.Visibility = effectiveSpeed!.Visibility = Visibility.Collapsed;
		if (PositionBindingHeaders.Children.OfType<TextBlock>().ElementAtOrDefault(1) is { } position)
		{
			position.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
			// The minimum width is 182 × textScale plus the unconstrained width of the second
			// header, the panel padding, 18 and the scrollbar width; the actual width follows the
			// viewport but never drops below that.
			BindingContents.MinWidth = 182 * textScale + position.DesiredSize.Width + PositionBindingsPanel.Padding.Left +
				PositionBindingsPanel.Padding.Right + 18 + SystemParameters.VerticalScrollBarWidth;
			BindingContents.Width = Math.Max(BindingContents.MinWidth, BindingWidthScroll.ActualWidth);
		}
		// From 700 × textScale up, the profile and behavior regions sit in columns 0 and 2 with a
		// 12 gap; below it, behavior moves to row 2 under a 10-high spacer.
		var wideSides = BottomConfigurationScroll.ActualWidth >= 700 * textScale;
		BottomConfiguration.ColumnDefinitions[0].Width = new(1, GridUnitType.Star);
		BottomConfiguration.ColumnDefinitions[1].Width = new(wideSides ? 12 : 0);
		BottomConfiguration.ColumnDefinitions[2].Width = wideSides ? new(1, GridUnitType.Star) : new(0);
		BottomConfiguration.RowDefinitions[1].Height = new(wideSides ? 0 : 10);
		Grid.SetColumn(BehaviorRegion, wideSides ? 2 : 0);
		Grid.SetRow(BehaviorRegion, wideSides ? 0 : 2);
		ApplyBottomHeight();
		if (behaviorOptions is not null)
		{
			// Below 380 × textScale the timeout group drops to row 1. From 480 × textScale
			// Appearance gets its own Auto column. Between the two it spans columns 0 to 2 in row
			// 1; in the narrow case it moves to row 2.
			var narrowOptions = BehaviorRegion.ActualWidth < 380 * textScale;
			var extraButtons = BehaviorRegion.ActualWidth >= 480 * textScale;
			behaviorOptions.ColumnDefinitions[1].Width = new(narrowOptions ? 0 : 12);
			behaviorOptions.ColumnDefinitions[2].Width = narrowOptions ? new(0) : new(1, GridUnitType.Star);
			Grid.SetColumn(behaviorTimeoutGroup!, narrowOptions ? 0 : 2);
			Grid.SetRow(behaviorTimeoutGroup!, narrowOptions ? 1 : 0);
			behaviorOptions.ColumnDefinitions[3].Width = new(extraButtons ? 12 : 0);
			behaviorOptions.ColumnDefinitions[4].Width = extraButtons ? GridLength.Auto : new(0);
			Grid.SetColumn(Appearance, extraButtons ? 4 : 0);
			Grid.SetRow(Appearance, extraButtons ? 0 : narrowOptions ? 2 : 1);
			Grid.SetColumnSpan(Appearance, extraButtons ? 1 : narrowOptions ? 1 : 3);
		}
		ApplyOverlayKeyLayout();
		var rowHeight = 30 * textScale + 12;
		// Demand is the full height of the list, or the measured empty-state text with a minimum
		// of 24 × textScale. Minimum shows at most two rows. At scale 1 with 5 items, Demand is 5
		// × 42 + 4 = 214 and Minimum is 88, leaving 126 extra.
		double Demand(ListBox list, TextBlock empty)
		{
			if (list.Items.Count != 0)
				return list.Items.Count * rowHeight + 4;
			if (empty.Parent is FrameworkElement parent && parent.ActualWidth > 0)
				empty.Measure(new(parent.ActualWidth, double.PositiveInfinity));
			return Math.Max(24 * textScale, empty.DesiredSize.Height);
		}
		double Minimum(ListBox list, TextBlock empty) =>
			list.Items.Count == 0 ? Demand(list, empty) : Math.Min(2, list.Items.Count) * rowHeight + 4;
		var positionHeader = HeaderHeight(PositionBindingsPanel, PositionBindingsHeading);
		var sideHeader = HeaderHeight(BindingCompanion, IndependentBindingsHeading);
		var baseHeight = positionHeader + Minimum(ProfileBindingsList, EmptyPositionBindings);
		var sideHeight = sideHeader + Minimum(IndependentBindingsList, EmptyIndependentBindings);
		var positionExtra = Demand(ProfileBindingsList, EmptyPositionBindings) - Minimum(ProfileBindingsList, EmptyPositionBindings);
		var sideExtra = Demand(IndependentBindingsList, EmptyIndependentBindings) - Minimum(IndependentBindingsList, EmptyIndependentBindings);
		var wide = wideLayout;
		// The wide layout shows only the selected binding panel; otherwise both panels stack.
		PositionBindingsPanel.Visibility = !wide || bindingTab == 0 ? Visibility.Visible : Visibility.Collapsed;
		BindingCompanion.Visibility = !wide || bindingTab == 1 ? Visibility.Visible : Visibility.Collapsed;
		if (wide)
		{
			var selectedFloor = bindingTab == 1 ? sideHeight : baseHeight;
			// An ActualHeight of 0 means layout has not run yet, so no scrolling is forced.
			var needsScroll = BindingsScroll.ActualHeight > 0 && BindingsScroll.ActualHeight < selectedFloor;
			BindingsScroll.VerticalScrollBarVisibility = needsScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
			Bindings.Height = needsScroll ? selectedFloor : double.NaN;
			Bindings.RowDefinitions[0].Height = bindingTab == 0 ? new(1, GridUnitType.Star) : new(0);
			Bindings.RowDefinitions[1].Height = new(0);
			Bindings.RowDefinitions[2].Height = bindingTab == 1 ? new(1, GridUnitType.Star) : new(0);
			Bindings.RowDefinitions[3].Height = new(0);
		}
		else
		{
			Bindings.RowDefinitions[1].Height = new(10);
			Bindings.RowDefinitions[3].Height = new(1, GridUnitType.Star);
			var baseFloor = baseHeight + sideHeight + 10;
			var needsScroll = BindingsScroll.ActualHeight > 0 && BindingsScroll.ActualHeight < baseFloor;
			BindingsScroll.VerticalScrollBarVisibility = needsScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
			Bindings.Height = needsScroll ? baseFloor : double.NaN;
			// Surplus height above the floor goes to the lists in proportion to their extra
			// demand, capped at the total extra. With extras of 126 and 42 and a surplus of 84,
			// the position list gets 84 × 126 / 168 = 63 and the side list gets 21.
			var extra = Math.Min(positionExtra + sideExtra, Math.Max(0, BindingsScroll.ActualHeight - baseFloor));
			var positionRatio = positionExtra + sideExtra > 0 ? extra * positionExtra / (positionExtra + sideExtra) : 0;
			Bindings.RowDefinitions[0].Height = new(baseHeight + positionRatio);
			Bindings.RowDefinitions[2].Height = new(sideHeight + extra - positionRatio);
		}
	}
	void ApplyBottomHeight()
	{
		if (wideLayout)
		{
			ApplyWideBottomHeight();
			return;
		}
		if (arrangement is WorkspaceArrangement.UltraWide or WorkspaceArrangement.Tabbed)
		{
			ApplySideBottomHeight();
			return;
		}
		// Uses the selected variant's container, or the first one when nothing is selected; with
		// no container the height falls back to 32 × textScale.
		var selected = Variants.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, Variants.SelectedIndex)) as ListBoxItem;
		var variantList = Math.Max(32 * textScale, selected?.DesiredSize.Height ?? 0);
		// The controls need at least the waveform height, or 100 without a waveform, and at least
		// two variant rows plus 4.
		var controls = Math.Max(waveform?.Height ?? 100, 2 * variantList + 4);
		var natural = DeckControls.DesiredSize.Height + DetailsHeaderScroll.DesiredSize.Height + DetailsRegion.Padding.Top +
			DetailsRegion.Padding.Bottom + controls + 12;
		var upper = Math.Max(48 * textScale, WorkspaceBody.ActualHeight - natural);
		// The base height is the smallest of 224 × textScale, 34% of the body and upper, but at
		// least 48 × textScale. With a body of 800, natural content of 500 and scale 1, upper is
		// 300 and the height is 224; a configuration needing 260 raises it to 260.
		var height = Math.Max(48 * textScale, Math.Min(224 * textScale, Math.Min(WorkspaceBody.ActualHeight * .34, upper)));
		var configuration = BottomNaturalHeight();
		if (configuration > height)
			height = Math.Max(height, Math.Min(configuration, upper));
		WorkspaceBody.RowDefinitions[2].Height = new(height);
		BottomConfigurationScroll.MaxHeight = double.PositiveInfinity;
		var wideSides = BottomConfigurationScroll.ActualWidth >= 700 * textScale;
		BottomConfiguration.RowDefinitions[0].Height = wideSides ? new(1, GridUnitType.Star) : GridLength.Auto;
		// Side by side, the star row and MinHeight make both columns fill the band.
		BottomConfiguration.MinHeight = wideSides ? Math.Max(0, height - 2) : 0;
	}
	internal double BottomNaturalHeight()
	{
		var viewport = BottomConfigurationScroll.ActualWidth;
		// Returns 0 before the scroll viewer has a width or while it is hidden.
		if (viewport <= 0 || BottomConfigurationScroll.Visibility != Visibility.Visible)
			return 0;
		if (viewport < 700 * textScale)
			return MeasuredHeight(ProfileControls, viewport) + 10 + MeasuredHeight(BehaviorRegion, viewport) + 2;
		// Stacked regions add up with the 10 spacer; side-by-side regions each get (viewport − 12)
		// / 2, and the taller one sets the height.
		return Math.Max(MeasuredHeight(ProfileControls, (viewport - 12) / 2), MeasuredHeight(BehaviorRegion, (viewport - 12) / 2)) + 2;
	}
	void BuildVariantToolbar(StackPanel toolbar)
	{
		variantToolbar = toolbar;
		// The toolbar and the overflow button share one grid cell, and only one of them is visible
		// at a time.
		var host = new Grid();
		host.Children.Add(toolbar);
		VariantActions.Children.Add(host);
		variantOverflow = new() { HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed, Padding = new(8, 5, 8, 5) };
		Loc.BindValue(variantOverflow, ContentControl.ContentProperty, WorkspaceText.T("Action.VariantMenu"));
		variantOverflow.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
		AutomationProperties.SetAutomationId(variantOverflow, "VariantActionsOverflow");
		Loc.BindValue(variantOverflow, AutomationProperties.NameProperty, WorkspaceText.T("Action.VariantMenuAccessible"));
		var menu = new ContextMenu();
		Loc.BindLanguage(menu);
		variantOverflow.ContextMenu = menu;
		foreach (var button in toolbar.Children.OfType<Button>())
		{
			((TextBlock)button.Content).TextWrapping = TextWrapping.NoWrap;
			// Each menu item mirrors its button's text, enabled state and automation name;
			// clicking it raises the button's Click event only when the button is enabled.
			var item = new MenuItem();
			item.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding("Text") { Source = button.Content });
			item.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = button });
			AutomationProperties.SetAutomationId(item, "Overflow" + button.Name);
			item.SetBinding(AutomationProperties.NameProperty,
				new Binding { Path = new(AutomationProperties.NameProperty), Source = button });
			item.Click += (_, _) => { if (button.IsEnabled) button.RaiseEvent(new(Button.ClickEvent)); };
			menu.Items.Add(item);
		}
		variantOverflow.Click += (_, _) =>
		{
			menu.PlacementTarget = variantOverflow;
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			menu.IsOpen = true;
		};
		menu.Closed += (_, _) => ApplyVariantToolbar();
		host.Children.Add(variantOverflow);
		host.SizeChanged += (_, _) => ApplyVariantToolbar();
		// Subscribes only to Revision changes through the weak event manager;
		// DisposeVariantToolbarLocalization removes the handler.
		PropertyChangedEventManager.AddHandler(LocalizationService.Current, VariantToolbarLanguageChanged, "Revision");
	}
	void VariantToolbarLanguageChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Collapses repeated language changes into one pending refresh, queued at Loaded priority
		// behind higher-priority work and skipped once the dispatcher is shutting down.
		if (variantToolbarLanguageRefresh is { Status: DispatcherOperationStatus.Pending } || Dispatcher.HasShutdownStarted)
			return;
		variantToolbarLanguageRefresh = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
		{
			variantToolbarLanguageRefresh = null;
			ApplyVariantToolbar();
		});
	}
	void DisposeVariantToolbarLocalization()
	{
		PropertyChangedEventManager.RemoveHandler(LocalizationService.Current, VariantToolbarLanguageChanged, "Revision");
		variantToolbarLanguageRefresh?.Abort();
		variantToolbarLanguageRefresh = null;
	}
	void ApplyVariantToolbar()
	{
		if (variantToolbar is null)
			return;
		var required = 0.0;
		// Each button is measured without constraints, and the widths are summed to get the width
		// the full toolbar needs.
		foreach (var button in variantToolbar.Children.OfType<Button>())
		{
			button.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
			required += button.DesiredSize.Width;
		}
		// The overflow button stays shown while its menu is open; a pane width of 0 counts as
		// fitting.
		var overflow = variantOverflow!.ContextMenu?.IsOpen == true || required > VariantPane.ActualWidth && VariantPane.ActualWidth > 0;
		variantToolbar.Visibility = overflow ? Visibility.Collapsed : Visibility.Visible;
		variantOverflow!.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
	}
	void InitializeVariantContext()
	{
		variantDuration = Identify(new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Margin = new(0, 0, 0, 8)
		}, "CurrentVariantDuration", "");
		Loc.BindValue(variantDuration, AutomationProperties.HelpTextProperty, WorkspaceText.T("Duration.Help"));
		// The duration text goes first in the inspector fields; variantOperationTechnical is
		// created here but not added to any panel.
		InspectorFields.Children.Insert(0, variantDuration);
		variantOperationTechnical = new() { TextWrapping = TextWrapping.Wrap };
	}
}
