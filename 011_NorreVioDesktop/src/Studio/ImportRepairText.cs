/*
 * Supplies localized text for import-repair rows. T prefixes each key with "ImportRepair.". Field
 * maps a fixed set of English field identities to message keys and throws for any other identity.
 * Template builds a wrapping TextBlock whose MultiBinding passes both the row item and
 * LocalizationService.Current.Revision to RowConverter, so the text is recomputed when Revision
 * changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorreVio.Core.Contracts;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

internal static class ImportRepairText
{
    internal static LocalizedMessage T(string key, params object[] args)
    {
        return new LocalizedMessage("ImportRepair." + key, args);
    }

    internal static object Field(string identity) => identity switch
    {
        "Profile name" => T("Field.ProfileName"),
        "Pitch" => T("Field.Pitch"),
        "Speed" => T("Field.Speed"),
        "On Demand timeout (seconds)" => T("Field.Timeout"),
        "Page name" => T("Field.PageName"),
        "Slot label" => T("Field.SlotLabel"),
        "Slot gain" => T("Field.SlotGain"),
        "Variant label" => T("Field.VariantLabel"),
        "Variant gain" => T("Field.VariantGain"),
        _ => throw new ArgumentOutOfRangeException(nameof(identity))
    };

    internal sealed record RepairField(string Identity)
    {
        /// <summary>
        /// Uses the localized label's ToString, falling back to an empty string on null; Field
        /// throws for an unknown Identity.
        /// </summary>
        public string DisplaySearchText => Field(Identity).ToString() ?? "";
        public override string ToString() => DisplaySearchText;
    }

    internal sealed class RowConverter : IMultiValueConverter
    {
        bool field;
        public RowConverter(bool field = false) => this.field = field;
        public object Convert(object[] values, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // Only values[0], the row item, is inspected; the Revision value serves solely to
            // trigger reconversion. A RepairField passed while field is false falls through to the
            // empty string.
            switch (values[0])
            {
                case RepairField fixedField when field:
                    return fixedField.DisplaySearchText;
                case ImportDiagnostic diagnostic:
                    // Only Blocking severity selects the "Blocking" key; any other severity
                    // selects "Warning".
                    return T(diagnostic.Severity == ImportSeverity.Blocking
                                 ? "Blocking" : "Warning",
                             StudioDiagnosticProjection.ImportExplanationDisplay(diagnostic))
                        .ToString();
            }
            return "";
        }
        public object[] ConvertBack(object value, Type[] types, object parameter,
                                    CultureInfo culture)
        {
            // The binding is one-way, so conversion back is not supported.
            throw new NotSupportedException();
        }
    }

    internal static DataTemplate Template(bool field = false)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        var binding = new MultiBinding { Converter = new RowConverter(field),
                                         Mode = BindingMode.OneWay };
        binding.Bindings.Add(new Binding());
        // Binding to Revision on the localization service makes a language change refresh
        // already-rendered rows.
        binding.Bindings.Add(new Binding("Revision") { Source = LocalizationService.Current });
        text.SetBinding(TextBlock.TextProperty, binding);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        return new DataTemplate { VisualTree = text };
    }
}
