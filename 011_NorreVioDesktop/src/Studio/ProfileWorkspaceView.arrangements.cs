/*
 * Picks and applies one of four workspace arrangements from the compact flag, whether the wide
 * layout fits, the width against a text-scaled minimum, and the aspect ratio. `SetArrangement`
 * sizes grid columns 3 and 4, then re-parents the configuration panel between the body grid and
 * the processing tab. Keyboard focus inside that panel is carried across the move.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    internal WorkspaceArrangement Arrangement => arrangement;
    internal int SelectedConfigurationTab => configurationTab;

    /// <summary>
    /// Precedence is compact, then wide fit, then UltraWide by width. After that it is Tabbed when
    /// landscape, otherwise Ordinary.
    /// </summary>
    private WorkspaceArrangement ChooseArrangement(bool compact)
    {
        if (compact)
        {
            return WorkspaceArrangement.Ordinary;
        }

        if (WideLayoutFits(false))
        {
            return WorkspaceArrangement.Wide;
        }

        return ActualWidth >= WideMinimumWidth * textScale
            ? WorkspaceArrangement.UltraWide
            : ActualWidth > ActualHeight
                ? WorkspaceArrangement.Tabbed
                : WorkspaceArrangement.Ordinary;
    }

    /// <summary>
    /// Takes 22% of the width, clamped to 380–520 scaled by text. At scale 1, width 2000 gives 440,
    /// width 1500 gives 380, and width 3000 gives 520.
    /// </summary>
    private double SideColumnWidth(WorkspaceArrangement next)
        => next == WorkspaceArrangement.UltraWide ? Math.Clamp(ActualWidth * 0.22, 380 * textScale, 520 * textScale) : 0;

    private void SetArrangement(WorkspaceArrangement next, double sideWidth)
    {
        WorkspaceBody.ColumnDefinitions[3].Width = new GridLength(next == WorkspaceArrangement.UltraWide ? 12 : 0);
        WorkspaceBody.ColumnDefinitions[4].Width = new GridLength(sideWidth);
        // An unchanged arrangement still resizes the columns for the new width, but only refreshes
        // tab visibility.
        if (next == arrangement)
        {
            ShowConfigurationTab(next == WorkspaceArrangement.Tabbed);
            return;
        }
        // Leaving the wide layout undoes it before the side panels move; entering it
        // applies it once the panels are placed.
        if (next != WorkspaceArrangement.Wide) SetWideLayout(false);
        PlaceSidePanels(next);
        arrangement = next;
        if (next == WorkspaceArrangement.Wide) SetWideLayout(true);
    }

    private void PlaceSidePanels(WorkspaceArrangement next)
    {
        bool tabbed = next == WorkspaceArrangement.Tabbed;
        bool side = next == WorkspaceArrangement.UltraWide;
        // Capture keyboard focus living inside the side panel BEFORE its parent changes,
        // and restore it to the very control (by identity) once the move settles.
        var focused = BottomConfigurationScroll.IsKeyboardFocusWithin
            ? Keyboard.FocusedElement as UIElement : null;
        // Focus inside the panel switches Tabbed to tab 1, so the focused control stays shown.
        // `applyingTab` is reset in `finally` even if checking throws.
        if (tabbed && focused is not null && configurationTab != 1)
        {
            configurationTab = 1;
            applyingTab = true;
            try { ConfigurationProcessingTab.IsChecked = true; }
            finally { applyingTab = false; }
        }
        if (tabbed && BottomConfigurationScroll.Parent != ProcessingTabHost)
        {
            // A WPF element can have only one logical parent, so it leaves the grid before
            // becoming the host's child.
            WorkspaceBody.Children.Remove(BottomConfigurationScroll);
            ProcessingTabHost.Child = BottomConfigurationScroll;
        }
        else if (!tabbed && BottomConfigurationScroll.Parent == ProcessingTabHost)
        {
            ProcessingTabHost.Child = null;
            // The index is capped at the child count, so an empty grid gets the panel at 0.
            WorkspaceBody.Children.Insert(Math.Min(WorkspaceBody.Children.Count, 1), BottomConfigurationScroll);
        }
        // UltraWide puts the panel in side column 4 across all three rows; otherwise it sits in
        // row 2, column 0.
        Grid.SetRow(BottomConfigurationScroll, side ? 0 : 2);
        Grid.SetRowSpan(BottomConfigurationScroll, side ? 3 : 1);
        Grid.SetColumn(BottomConfigurationScroll, side ? 4 : 0);
        Grid.SetRowSpan(ContentWorkspace, tabbed || side ? 3 : 1);
        ConfigurationTabs.Visibility = tabbed ? Visibility.Visible : Visibility.Collapsed;
        BindingsTitle.Visibility = tabbed ? Visibility.Collapsed : Visibility.Visible;
        ShowConfigurationTab(tabbed);
        // The Loaded-priority dispatch waits for the re-parented control to settle. Focus is
        // reclaimed only if the control is still visible and focusable.
        if (focused is not null)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // The same focusable control reclaims focus once its panel settles.
                if (focused.IsVisible && focused.Focusable) focused.Focus();
            });
    }

    private void ShowConfigurationTab(bool tabbed)
    {
        // Only tab 1 in Tabbed shows the processing host and hides the binding width view and
        // hint.
        bool bindingWidth = tabbed && configurationTab == 1;
        BindingWidthScroll.Visibility = bindingWidth ? Visibility.Collapsed : Visibility.Visible;
        BindingsHint.Visibility = bindingWidth ? Visibility.Collapsed : Visibility.Visible;
        ProcessingTabHost.Visibility = bindingWidth ? Visibility.Visible : Visibility.Collapsed;
    }
}
