/*
 * Shows an automatic entry followed by every catalog language in a combo box, filtered by a search
 * box found in the control template. A user's selection sets the read-only CurrentOption and
 * raises PreferenceRequested with the option's code. Synchronize sets CurrentOption from outside
 * while the synchronizing flag keeps that change from being reported back. ApplyFilter runs after
 * search edits, drop-down closing, localization changes and synchronization, and re-selects
 * CurrentOption only when it passes the filter. Dispose undoes the localization subscription and
 * the search-box handlers.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorreVio.Desktop.Studio;

public partial class LanguageSelector : ComboBox, IDisposable
{
    /// <summary>
    /// Only code holding this private key can set the value, so callers can read or bind
    /// CurrentOption but cannot assign it.
    /// </summary>
    private static readonly DependencyPropertyKey CurrentOptionPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(CurrentOption), typeof(LanguageOption), typeof(LanguageSelector), new());
    public static readonly DependencyProperty CurrentOptionProperty = CurrentOptionPropertyKey.DependencyProperty;
    private readonly LanguageOption[] options;
    private readonly ListCollectionView filteredOptions;
    private TextBox? search;
    /// <summary>
    /// While true, SelectionChanged neither updates CurrentOption nor raises PreferenceRequested,
    /// so selections made by code are not treated as user choices.
    /// </summary>
    private bool synchronizing;

    public LanguageOption? CurrentOption => (LanguageOption?)GetValue(CurrentOptionProperty);
    public event Action<string>? PreferenceRequested;

    public LanguageSelector()
    {
        InitializeComponent();
        SetResourceReference(StyleProperty, typeof(ComboBox));
        // Index 0 holds the automatic option with a null definition and code "auto";
        // LanguageChanged relies on that position.
        options = [new(null), .. LanguageCatalog.Languages.Select(l => new LanguageOption(l))];
        filteredOptions = new(options);
        ItemsSource = filteredOptions;
        // The weak-event manager keeps the service from holding a strong reference to this
        // control, and the empty property name subscribes to every property change.
        PropertyChangedEventManager.AddHandler(LocalizationService.Current, LanguageChanged, "");
        SelectionChanged += (_, _) =>
        {
            if (!synchronizing && SelectedItem is LanguageOption option)
            {
                SetValue(CurrentOptionPropertyKey, option);
                PreferenceRequested?.Invoke(option.Code);
            }
        };
        // Focus is deferred at Input priority so the popup's search box is focusable first; the
        // IsDropDownOpen check skips it if the drop-down closed in between.
        DropDownOpened += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (IsDropDownOpen)
                search?.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
        DropDownClosed += (_, _) =>
        {
            // Clearing the query resets the filter so the next opening shows the full list.
            search?.Clear();
            ApplyFilter();
        };
    }

    public override void OnApplyTemplate()
    {
        // Unhooks the previous template's text box before a new template replaces it, so stale
        // handlers do not keep firing.
        DetachSearch();
        base.OnApplyTemplate();
        search = GetTemplateChild("PART_LanguageSearch") as TextBox;
        if (search is null)
            return;
        TextEditingMenu.SetEnabled(search, true);
        search.TextChanged += SearchChanged;
        search.PreviewKeyDown += SearchKeyDown;
    }

    private void DetachSearch()
    {
        if (search is null)
            return;
        search.TextChanged -= SearchChanged;
        search.PreviewKeyDown -= SearchKeyDown;
        search = null;
    }

    private void SearchChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tab closes the list and moves focus on from the combo box itself, backwards when Shift
        // is held.
        if (IsDropDownOpen && e.Key is Key.Tab)
        {
            IsDropDownOpen = false;
            Focus();
            MoveFocus(new(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? FocusNavigationDirection.Previous
                : FocusNavigationDirection.Next));
            e.Handled = true;
            return;
        }
        // Only keys pressed while focus sits inside an item container are handled here; other keys
        // fall through to the base handling.
        if (IsDropDownOpen && e.OriginalSource is DependencyObject source &&
            ContainerFromElement(this, source) is ComboBoxItem { Content: LanguageOption option })
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                SelectedItem = option;
                IsDropDownOpen = false;
                Focus();
                e.Handled = true;
                return;
            }
            if (e.Key is Key.Escape)
            {
                IsDropDownOpen = false;
                Focus();
                e.Handled = true;
                return;
            }
            var index = Items.IndexOf(option);
            // Page keys jump eight items, for example index 3 with PageDown gives 11, which the
            // clamp below reduces to 5 when six items are shown.
            int? next = e.Key switch
            {
                Key.Down => index + 1,
                Key.Up => index - 1,
                Key.Home => 0,
                Key.End => Items.Count - 1,
                Key.PageDown => index + 8,
                Key.PageUp => index - 8,
                _ => null
            };
            if (next is int target)
            {
                // Items is not empty here because the focused option came from it, so the upper
                // bound is at least 0.
                FocusOption(Math.Clamp(target, 0, Items.Count - 1));
                e.Handled = true;
                return;
            }
        }
        base.OnPreviewKeyDown(e);
    }

    private void FocusOption(int index)
    {
        // Forces layout so the container for the target index exists; if ContainerFromIndex still
        // returns null, focus does not move.
        UpdateLayout();
        if (ItemContainerGenerator.ContainerFromIndex(index) is ComboBoxItem item)
        {
            item.BringIntoView();
            item.Focus();
        }
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            IsDropDownOpen = false;
            Focus();
            e.Handled = true;
        }
        else if (e.Key is Key.Enter)
        {
            // Enter takes the first filtered match; with no matches the list just closes and the
            // selection is unchanged.
            if (Items.Count > 0)
                SelectedItem = Items[0];
            IsDropDownOpen = false;
            Focus();
            e.Handled = true;
        }
        else if (e.Key is Key.Down or Key.Up && Items.Count > 0)
        {
            // Down enters the list at the top, Up at the bottom.
            FocusOption(e.Key is Key.Down ? 0 : Items.Count - 1);
            e.Handled = true;
        }
    }

    private void ApplyFilter()
    {
        // Captured before the filter runs, because rebuilding the view and resetting the selection
        // can take focus away from the search box.
        var wasSearching = search?.IsKeyboardFocusWithin is true;
        // Restores the earlier value rather than false, so a call from Synchronize keeps
        // suppression on until Synchronize itself finishes.
        var restoreSuppression = synchronizing;
        synchronizing = true;
        try
        {
            var query = search?.Text.Trim() ?? "";
            filteredOptions.Filter = item => ((LanguageOption)item).Matches(query);
            // An option hidden by the filter cannot stay selected, so the selection is cleared,
            // and the flag keeps that change from being reported.
            SelectedItem = CurrentOption is not null && filteredOptions.Contains(CurrentOption)
                ? CurrentOption : null;
        }
        finally
        {
            synchronizing = restoreSuppression;
            if (wasSearching && IsDropDownOpen)
                search?.Focus();
        }
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the automatic option's name comes from localized text, and the filter is rerun
        // because matching uses that name.
        options[0].Refresh();
        ApplyFilter();
    }

    public void Synchronize(string preference)
    {
        synchronizing = true;
        try
        {
            // An exact code match wins, such as "auto" for option 0; otherwise the code returned
            // by LanguageCatalog.Resolve is looked up.
            SetValue(CurrentOptionPropertyKey,
                options.FirstOrDefault(o => o.Code == preference) ?? options.First(o => o.Code == LanguageCatalog.Resolve(preference)));
            ApplyFilter();
        }
        finally { synchronizing = false; }
    }

    public void Dispose()
    {
        PropertyChangedEventManager.RemoveHandler(LocalizationService.Current, LanguageChanged, "");
        DetachSearch();
        PreferenceRequested = null;
    }

    public sealed class LanguageOption : INotifyPropertyChanged
    {
        private readonly LanguageDefinition? definition;
        public string Code => definition?.Code ?? "auto";
        public string Name => definition?.NativeName ?? LocalizationService.Current.Text("Settings.Language.Automatic");
        /// <summary>
        /// Right-to-left applies only to catalog languages whose culture is right-to-left; the
        /// automatic option is always left-to-right.
        /// </summary>
        public FlowDirection TextDirection => definition is not null && CultureInfo.GetCultureInfo(Code).TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        public ImageSource Icon { get; }
        public bool Matches(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            var culture = definition is null ? null : CultureInfo.GetCultureInfo(Code);
            // A match in any of the name, code, English name or display name counts; case and
            // nonspacing marks are ignored, so "e" also finds "é".
            return new[] { Name, Code, culture?.EnglishName ?? "System language Automatic", culture?.DisplayName ?? "" }
                .Any(value => CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                    value, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        }
        public LanguageOption(LanguageDefinition? definition)
        {
            this.definition = definition;
            if (definition is null)
            {
                // The automatic option has no flag file, so its icon is built from a rounded
                // rectangle and a path.
                var drawing = new DrawingGroup { Children = {
                    new GeometryDrawing(Brushes.SteelBlue, new(Brushes.LightSteelBlue, 1), new RectangleGeometry(new(0, 0, 20, 13), 1, 1)),
                    new GeometryDrawing(Brushes.LightSteelBlue, null, Geometry.Parse("M 8,13 L 12,13 L 12,16 L 16,16 L 16,17 L 4,17 L 4,16 L 8,16 Z")) } };
                var icon = new DrawingImage(drawing);
                icon.Freeze();
                Icon = icon;
                return;
            }
            // Flag images are loaded from the assembly's resources by the definition's Flag value
            // and frozen so every binding can share them.
            var bitmap = new BitmapImage(new($"pack://application:,,,/NorreVio.Desktop;component/Studio/Flags/{definition.Flag}.png"));
            bitmap.Freeze();
            Icon = bitmap;
        }
        public void Refresh() => PropertyChanged?.Invoke(this, new(nameof(Name)));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
