using NorreVio.Core.Contracts;

namespace NorreVio.Persistence;

/// <summary>The call form <c>error.Attach(text)</c> of <see cref="ExceptionPresentation.Attach{T}"/>.</summary>
internal static class ExceptionAttachment
{
    internal static T Attach<T>(this T error, PresentationText text) where T : Exception => ExceptionPresentation.Attach(error, text);
}
