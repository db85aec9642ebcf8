/*
 * Displays a string on a TextBlock so that runs wrapped in Unicode isolate marks show as
 * left-to-right spans with European digits. The change callback of the attached Value property
 * first sets plain Text. Only if Balanced accepts the marks does it replace the inlines with the
 * nested spans that Append builds. Unbalanced text, or any right-to-left isolate mark, leaves the
 * plain Text in place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NorreVio.Localization.Wpf;

internal static class DirectionalText
{
    internal static readonly DependencyProperty ValueProperty =
        DependencyProperty.RegisterAttached(
            "Value",
            typeof(string),
            typeof(DirectionalText),
            new PropertyMetadata(null, Changed));

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not TextBlock block) return;

        var text = args.NewValue as string ?? "";
        block.Text = text;
        if (!Balanced(text)) return;

        // The plain Text set above is the fallback, and Clear drops the run it produced before the
        // spans are added.
        block.Inlines.Clear();
        Append(block.Inlines, text);
    }

    private static bool Start(char value) => value is '\u2066' or '\u2068';

    private static bool Balanced(string text)
    {
        var depth = 0;
        var paired = false;

        foreach (var symbol in text)
        {
            if (Start(symbol))
            {
                depth++;
                paired = true;
                continue;
            }

            // A right-to-left isolate mark rejects the whole string, so it keeps plain Text.
            if (symbol == '\u2067') return false;

            if (symbol != '\u2069') continue;

            depth--;
            if (depth < 0) return false;
        }

        return paired && depth == 0;
    }

    private static void Append(InlineCollection destination, string text)
    {
        var stack = new Stack<InlineCollection>();
        var start = 0;

        for (var index = 0; index < text.Length; index++)
        {
            var symbol = text[index];
            if (!Start(symbol) && symbol != '\u2069') continue;

            if (index > start) destination.Add(new Run(text[start..index]));

            if (symbol == '\u2069')
            {
                // Pop cannot run on an empty stack because Changed only calls Append after
                // Balanced returns true.
                destination = stack.Pop();
            }
            else
            {
                var span = new Span { FlowDirection = FlowDirection.LeftToRight };
                NumberSubstitution.SetSubstitution(span, NumberSubstitutionMethod.European);
                destination.Add(span);
                stack.Push(destination);
                destination = span.Inlines;
            }

            start = index + 1;
        }

        if (text.Length > start) destination.Add(new Run(text[start..]));
    }
}
