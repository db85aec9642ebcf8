/*
 * Three enums name a variant table's columns, cell rendering modes and gain choices.
 */
namespace NorreVio.Desktop.Studio;

internal enum VariantColumn
{
    Duration,
    PlaysAs,
    Trim,
    Gain,
    Health
}

internal enum VariantCellMode
{
    Text,
    Brush,
    Accessible
}

internal enum VariantGainChoice
{
    Inherit,
    Custom
}
