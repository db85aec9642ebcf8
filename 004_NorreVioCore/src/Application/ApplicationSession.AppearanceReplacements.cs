/*
 * Collects the aesthetic writes for one replacement in a list that is created on first use. Append
 * forwards each style, field, reader, applier and value to Write.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>The per-style aesthetic writes one replacement collects.</summary>
    private struct AppearanceAestheticReplacements
    {
        internal List<AppearanceWrite>? Writes;
    }

    private static void Append<T>(OverlayStyle style, AppearanceField field, Func<StyleAesthetics, T> read,
        Func<StyleAesthetics, T, StyleAesthetics> apply, T value, ref AppearanceAestheticReplacements replacements)
    {
        // The list is created only when the first write arrives, so a replacement without writes
        // keeps Writes null.
        replacements.Writes ??= [];
        Write(replacements.Writes, style, field, read, apply, value);
    }
}
