/*
 * Wraps a saved profile of format version 6, 7 or 8 behind one view. Shared fields are read from
 * whichever version is present, and edits produce a new wrapper of the same version. Validation is
 * routed to that version's validator.
 */
namespace NorreVio.Core.Domain;

/// <summary>
/// Each constructor sets exactly one document, so exactly one of the three properties is non-null.
/// </summary>
public sealed class CompleteApplicationProfile
{
    public Profile6Document? Profile6 { get; }
    public Profile7Document? Profile7 { get; }
    public Profile8Document? Profile8 { get; }

    /// <summary>
    /// The newest present version wins; for example, a Profile7-only wrapper reports 7. The
    /// Profile6! fallbacks rely on the one-set rule.
    /// </summary>
    public int FormatVersion => Profile8 is not null ? 8 : Profile7 is not null ? 7 : 6;
    public ProfileDocument Content => Profile8?.Content ?? Profile7?.Content ?? Profile6!.Content;
    public ProfileAppearance Appearance => Profile8?.Appearance ?? Profile7?.Appearance ?? Profile6!.Appearance;
    /// <summary>
    /// Cover is null for Profile6, and Behavior is null unless the profile is Profile8.
    /// </summary>
    public ProfileCoverReference? Cover => Profile8?.Cover ?? Profile7?.Cover;
    public ProfileBehavior? Behavior => Profile8?.Behavior;

    public CompleteApplicationProfile(Profile6Document profile) => Profile6 = profile ?? throw new ArgumentNullException(nameof(profile));
    public CompleteApplicationProfile(Profile7Document profile) => Profile7 = profile ?? throw new ArgumentNullException(nameof(profile));
    public CompleteApplicationProfile(Profile8Document profile) => Profile8 = profile ?? throw new ArgumentNullException(nameof(profile));
    public static implicit operator CompleteApplicationProfile(Profile6Document profile) => new(profile);
    public static implicit operator CompleteApplicationProfile(Profile7Document profile) => new(profile);
    public static implicit operator CompleteApplicationProfile(Profile8Document profile) => new(profile);

    /// <summary>
    /// Edits copy the wrapped record with a with-expression, keeping its version rather than
    /// upgrading it.
    /// </summary>
    public CompleteApplicationProfile WithContent(ProfileDocument content) => WithAppearance(content, Appearance);
    public CompleteApplicationProfile WithAppearance(ProfileDocument content, ProfileAppearance appearance)
    {
        if (Profile8 is not null) return new(Profile8 with { Content = content, Appearance = appearance });
        if (Profile7 is not null) return new(Profile7 with { Content = content, Appearance = appearance });
        return new(Profile6! with { Content = content, Appearance = appearance });
    }
    public CompleteApplicationProfile WithCover(ProfileDocument content, ProfileCoverReference cover)
    {
        if (Profile8 is not null) return new(Profile8 with { Content = content, Cover = cover });
        if (Profile7 is not null) return new(Profile7 with { Content = content, Cover = cover });
        // A version 6 profile throws here rather than being upgraded to gain a cover.
        throw new InvalidOperationException("Historical Profile6 has no cover capability.");
    }
    public string ValidationError() => Profile8 is not null
        ? Profile8Validation.Error(Profile8)
        : Profile7 is not null ? Profile7Validation.Error(Profile7) : Profile6Validation.Error(Profile6!);
}

public static class BindingPresentation
{
    /// <summary>
    /// ScanCode prints as four uppercase hex digits, so 42 becomes 0x002A, followed by the
    /// Modifiers text.
    /// </summary>
    public static string Format(Binding? binding) => binding is null ? "Unbound" : $"0x{binding.ScanCode:X4} + {binding.Modifiers}";
}
