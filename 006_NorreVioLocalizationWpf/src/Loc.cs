/*
 * Ties WPF elements to LocalizationService.Current so that text, language and flow direction
 * follow the service. Most helpers bind to its Revision property only as a trigger. The converter
 * ignores the incoming value and recomputes the string, so each Revision change notification runs
 * it again. Values for DirectionalText go through its attached property. Before writing Text on a
 * TextBlock, the helpers clear that property so the two writers do not overwrite each other.
 * TextEditingMenu localizes a TextBox's default context menu by handling the Opened event of every
 * ContextMenu.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace NorreVio.Localization.Wpf;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The string comes from the service's indexer for Key. The binding's own ProvideValue
        // attaches it to the target.
        return new Binding($"[{Key}]")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
    }
}

public static class Loc
{
    public static DataTemplate DirectionalTextTemplate { get; } = CreateDirectionalTextTemplate();

    private static DataTemplate CreateDirectionalTextTemplate()
    {
        var root = new FrameworkElementFactory(typeof(TextBlock));
        root.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        // An empty Binding passes the template's data context, which is the ToolTip content, into
        // DirectionalText.Value.
        root.SetBinding(DirectionalText.ValueProperty, new Binding());
        return new DataTemplate { VisualTree = root };
    }

    public static void BindDirectionalToolTip(this FrameworkElement target, object? value)
    {
        // Plain strings and null skip the template and set ToolTip directly.
        if (value is null or string)
        {
            BindValue(target, FrameworkElement.ToolTipProperty, value);
            return;
        }

        var tooltip = target.ToolTip as ToolTip;
        // An existing ToolTip is reused only when it already carries this template. Otherwise a
        // new one replaces whatever ToolTip was set.
        if (tooltip?.ContentTemplate != DirectionalTextTemplate)
        {
            tooltip = new ToolTip { ContentTemplate = DirectionalTextTemplate };
            BindLanguage(tooltip);
            target.ToolTip = tooltip;
        }

        BindValue(tooltip, ContentControl.ContentProperty, value);
    }

    public static string Text(string key, params object[] args)
        => LocalizationService.Current.Text(key, args);

    public static void Bind(
        DependencyObject target,
        DependencyProperty property,
        string key,
        params object[] args)
    {
        // The args are captured once in the converter. Only a Revision change reruns the lookup; a
        // change inside the args objects does not.
        SetBinding(target, property, new Binding("Revision")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay,
            Converter = new TextConverter(key, args),
        });
    }

    public static void BindValue(this DependencyObject target, DependencyProperty property, object? value)
    {
        // This must come first. Clearing Value runs its callback, which sets Text to empty and
        // would overwrite a value written earlier.
        RetireDirectionalText(target, property);
        if (value is null or string)
        {
            target.SetValue(property, value);
            return;
        }

        // Non-string values are turned into text by ToString again on every Revision change.
        SetBinding(target, property, new Binding("Revision")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay,
            Converter = new ValueConverter(value),
        });
    }

    private static void SetBinding(
        DependencyObject target,
        DependencyProperty property,
        Binding binding)
    {
        RetireDirectionalText(target, property);
        BindingOperations.SetBinding(target, property, binding);
    }

    private static void RetireDirectionalText(DependencyObject target, DependencyProperty property)
    {
        if (target is TextBlock && ReferenceEquals(property, TextBlock.TextProperty))
            target.ClearValue(DirectionalText.ValueProperty);
    }

    public static void BindDirectionalValue(this TextBlock target, object? value)
    {
        // Removes any Text binding so it cannot later overwrite what the DirectionalText callback
        // writes.
        BindingOperations.ClearBinding(target, TextBlock.TextProperty);
        if (value is null or string)
        {
            BindValue(target, TextBlock.TextProperty, value);
            return;
        }

        // Non-string values go to DirectionalText.Value. Its callback sets Text and, when the
        // isolate marks are balanced, the inlines too.
        BindingOperations.SetBinding(target, DirectionalText.ValueProperty, new Binding("Revision")
        {
            Source = LocalizationService.Current,
            Mode = BindingMode.OneWay,
            Converter = new ValueConverter(value),
        });
    }

    public static void BindLanguage(FrameworkElement element, bool direction = true)
    {
        // Language follows the service's Culture through its IETF tag. Passing direction as false
        // leaves FlowDirection untouched.
        element.SetBinding(FrameworkElement.LanguageProperty, new Binding("Culture")
        {
            Source = LocalizationService.Current,
            Converter = new LanguageConverter(),
            ConverterCulture = CultureInfo.InvariantCulture,
        });

        if (direction) element.SetBinding(FrameworkElement.FlowDirectionProperty, new Binding("IsRightToLeft")
        {
            Source = LocalizationService.Current,
            Converter = new DirectionConverter(),
        });
    }

    /// <summary>
    /// Used by Bind. It ignores the bound Revision and looks up the key with its args through
    /// Loc.Text.
    /// </summary>
    private sealed class TextConverter(string key, object[] args) : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => Loc.Text(key, args);

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    private sealed class ValueConverter(object value) : IValueConverter
    {
        /// <summary>
        /// The bound value is ignored, and ToString on the captured value runs on every refresh.
        /// </summary>
        public object Convert(object? ignored, Type targetType, object? parameter, CultureInfo culture)
            => value.ToString() ?? string.Empty;

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    private sealed class LanguageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => XmlLanguage.GetLanguage(((CultureInfo)value).IetfLanguageTag);

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    private sealed class DirectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => (bool)value ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}

public static class TextEditingMenu
{
    /// <summary>
    /// The value is inherited, so setting it on a window or panel enables it for every TextBox
    /// inside.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(TextEditingMenu),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    static TextEditingMenu()
    {
        // The handler is registered for all ContextMenus once, when the type is first initialized,
        // for example by a call to SetEnabled or GetEnabled.
        EventManager.RegisterClassHandler(
            typeof(ContextMenu),
            ContextMenu.OpenedEvent,
            new RoutedEventHandler(Opened));
    }

    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);

    private static void Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;

        // Only the TextBox's own default menu gets through. A menu set by value or by style makes
        // ContextMenu non-null. ReadLocalValue returns null only for an explicit local null, while
        // an unset property yields UnsetValue and passes.
        if (menu.PlacementTarget is not TextBox box
            || !GetEnabled(box)
            || box.ContextMenu is not null
            || box.ReadLocalValue(FrameworkElement.ContextMenuProperty) is null) return;

        Loc.BindLanguage(menu);
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            string? label;
            // Items with no command that show gesture text, and whose header is exactly a
            // half-width or an ideographic space, get localized gesture text naming that space.
            if (item.Command is null
                && !string.IsNullOrEmpty(item.InputGestureText)
                && (label = item.Header as string) is not null
                && label is " " or "\u3000")
            {
                Loc.Bind(
                    item,
                    MenuItem.InputGestureTextProperty,
                    label == " " ? "TextEditing.HalfWidthSpace" : "TextEditing.FullWidthSpace");
            }

            // Only items whose command target is this box are relabeled. The switch below maps
            // each known command by reference to a key, and any other command keeps its header.
            if (!ReferenceEquals(item.CommandTarget, box)) continue;

            var key = item.Command switch
            {
                _ when ReferenceEquals(item.Command, ApplicationCommands.Cut) => "TextEditing.Cut",
                _ when ReferenceEquals(item.Command, ApplicationCommands.Copy) => "TextEditing.Copy",
                _ when ReferenceEquals(item.Command, ApplicationCommands.Paste) => "TextEditing.Paste",
                _ when ReferenceEquals(item.Command, ApplicationCommands.CorrectionList) => "TextEditing.MoreCandidates",
                _ when ReferenceEquals(item.Command, EditingCommands.IgnoreSpellingError) => "TextEditing.IgnoreSpelling",
                _ => null,
            };

            if (key is not null)
                Loc.Bind(item, HeaderedItemsControl.HeaderProperty, key);
        }
    }
}
