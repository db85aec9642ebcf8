/*
 * Attaches display text to render result objects without changing the records themselves, and
 * reads it back later. The text is held in a ConditionalWeakTable keyed by object identity, so an
 * entry lasts only as long as its result instance. A copy made with a `with` expression is a new
 * key and carries no text. For returns the attached text, or else wraps the result's canonical
 * error or detail as raw text.
 */
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

public static class LocalRenderPresentation
{
    private static readonly ConditionalWeakTable<object, PresentationText> values = new();

    public static LocalRenderResult Attach(LocalRenderResult result, PresentationText text)
    {
        // ConditionalWeakTable.Add throws if the same instance already has text, so each result
        // can be attached at most once.
        values.Add(result, text);
        return result;
    }

    public static LocalRenderStart Attach(LocalRenderStart result, PresentationText text)
    {
        values.Add(result, text);
        return result;
    }

    public static LocalRenderPublication Attach(LocalRenderPublication result, PresentationText text)
    {
        values.Add(result, text);
        return result;
    }

    public static PresentationText For(LocalRenderResult result) => Read(result, result.Error);
    public static PresentationText For(LocalRenderStart result) => Read(result, result.Error);
    public static PresentationText For(LocalRenderPublication result) => Read(result, result.Detail);

    /// <summary>
    /// A result with no attached text falls back to its canonical string, and a null one becomes an
    /// empty raw text.
    /// </summary>
    private static PresentationText Read(object result, string canonical)
        => values.TryGetValue(result, out var text) ? text : PresentationText.Raw(canonical ?? "");
}
