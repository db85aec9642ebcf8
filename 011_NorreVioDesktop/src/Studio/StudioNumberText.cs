using System.Globalization;

namespace NorreVio.Desktop.Studio;

// The one shared definition of the Studio number grammar: a step-aligned
// value shows exactly one decimal, while a value off the step grid keeps
// further decimals so nothing is hidden.
internal static class StudioNumberText
{
    internal const double Step = 0.1;

    internal const double BoxWidth = 56;

    // A value a tiny float error away from a tenth still counts as on the
    // grid.
    internal static bool OnStep(double value) =>
        Math.Abs(value * 10 - Math.Round(value * 10)) < 0.0001;

    // Rounds to one decimal, through decimal where its range allows so that
    // binary midpoints round as written; non-finite values pass unchanged.
    internal static float Round(float value)
    {
        if (!float.IsFinite(value))
            return value;
        float rounded = Math.Abs(value) < 7.9e27f
            ? (float)Math.Round((decimal)value, 1, MidpointRounding.AwayFromZero)
            : (float)Math.Round((double)value, 1, MidpointRounding.AwayFromZero);
        if (rounded == 0f && value < 0f)
            return value;
        return rounded == 0f ? 0f : rounded;
    }

    internal static string Format(double value, CultureInfo culture)
    {
        double escapedZero = value == 0 ? 0 : value;
        return escapedZero.ToString(OnStep(value) ? "0.0" : "0.0##", culture);
    }

    internal sealed record OneDecimal(double Value) : IFormattable
    {
        public string ToString(string? format, IFormatProvider? provider) =>
            Format(Value, provider as CultureInfo ?? CultureInfo.CurrentCulture);

        public override string ToString() => Format(Value, CultureInfo.CurrentCulture);
    }
}
