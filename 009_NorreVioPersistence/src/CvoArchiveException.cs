using NorreVio.Core.Contracts;

namespace NorreVio.Persistence;

/// <summary>A .cvo container refused by its structural validation, with the import issue it stands for.</summary>
internal sealed class CvoArchiveException : IOException
{
    private CvoArchiveException(ImportIssue code, string message, Exception? inner) : base(message, inner) => Code = code;

    internal ImportIssue Code { get; }

    internal static CvoArchiveException Localized(ImportIssue code, string key, string canonical, Exception? inner = null,
        params object[] arguments) =>
        ExceptionPresentation.Attach(new CvoArchiveException(code, canonical, inner), PresentationText.Text(key, canonical, arguments));
}
