using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

/// <summary>
/// Delivery adapter for profile-toggle results. Source of text remains the use-case result; no session state is consulted.
/// </summary>
public static class ProfileTogglePresentation
{
    private static readonly ConditionalWeakTable<ProfileToggleResult, PresentationText> values = new();

    internal static ProfileToggleResult Attach(ProfileToggleResult result, PresentationText text)
    {
        values.Add(result, text);
        return result;
    }

    /// <summary>
    /// Returns source-bound display text; non-toggle failure detail remains raw.
    /// </summary>
    public static PresentationText For(ProfileToggleResult result) =>
        values.TryGetValue(result, out PresentationText text) && text.Canonical == result.Message
            ? text
            : PresentationText.Raw(result.Message);
}
