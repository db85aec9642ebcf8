using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Provides presentation logic for profile operation progress, including copying and packaging operations, with
/// human-readable descriptions.
/// </summary>
/// <remarks>This class maintains internal registries to map progress objects to their presentation text.
/// The registries are <see cref="ConditionalWeakTable{TKey, TValue}"/> instances, which are safe for concurrent
/// access and are not directly exposed to callers.</remarks>
public static class ProfileOperationProgressPresentation
{
    private static readonly ConditionalWeakTable<ProfileCopyProgress, PresentationText> copies = new(); private static readonly ConditionalWeakTable<ProfilePortabilityProgress, PresentationText> packages = new();
    /// <summary>
    /// Creates a copy progress object with presentation text derived from the specified resource key and canonical text.
    /// </summary>
    /// <param name="key">The resource key used to generate localized presentation text.</param>
    /// <param name="canonical">The canonical stage text stored in the progress snapshot.</param>
    /// <param name="completed">The number of items that have been copied so far.</param>
    /// <param name="total">The total number of items to be copied.</param>
    /// <returns>A snapshot of the current copy progress.</returns>
    public static ProfileCopyProgress Copy(string key, string canonical, int completed, int total)
    {
        var value = new ProfileCopyProgress(canonical, completed, total); copies.Add(value, PresentationText.Text(key, canonical)); return value;
    }
    /// <summary>
    /// Creates a new progress tracking object for a portability package operation.
    /// </summary>
    /// <remarks>This method associates a human-readable description with the progress snapshot.</remarks>
    /// <param name="key">The resource key used to generate localized text describing the operation.</param>
    /// <param name="canonical">The canonical stage text stored in the progress snapshot.</param>
    /// <param name="completed">The number of bytes or items that have been processed so far.</param>
    /// <param name="total">The total amount to process, or <see langword="null"/> if the total is unknown.</param>
    /// <param name="arguments">Format arguments for the localized text.</param>
    /// <returns>A new instance of <see cref="ProfilePortabilityProgress"/> representing the tracked progress of the package operation.</returns>
    public static ProfilePortabilityProgress Package(string key, string canonical, long completed = 0, long? total = null, params object[] arguments)
    {
        var value = new ProfilePortabilityProgress(canonical, completed, total); packages.Add(value, PresentationText.Text(key, canonical, arguments)); return value;
    }
    /// <summary>
    /// Gets the presentation text that represents the copy progress.
    /// </summary>
    /// <remarks>If the progress was not created through this class, raw text of its stage is returned.</remarks>
    /// <param name="value">The copy progress from which to get presentation text.</param>
    /// <returns>A presentation text object describing the copy progress.</returns>
    public static PresentationText For(ProfileCopyProgress value) => copies.TryGetValue(value, out var text) ? text : PresentationText.Raw(value.Stage);
    /// <summary>
    /// Gets the presentation text for a profile portability progress.
    /// </summary>
    /// <remarks>If the progress was not created through this class, raw text of its stage is returned.</remarks>
    /// <param name="value">The profile portability progress to retrieve presentation text for.</param>
    /// <returns>The presentation text associated with the progress, or raw text of its stage if none is registered.</returns>
    public static PresentationText For(ProfilePortabilityProgress value) => packages.TryGetValue(value, out var text) ? text : PresentationText.Raw(value.Stage);
}
