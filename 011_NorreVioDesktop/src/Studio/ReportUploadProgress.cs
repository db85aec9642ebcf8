/*
 * An immutable snapshot of upload progress: a stage name plus optional per-file and overall
 * counts, all defaulting to zero or empty.
 */
namespace NorreVio.Desktop.Studio;

internal sealed record ReportUploadProgress(
    string Stage,
    bool Measurable = false,
    string FileName = "",
    int FileIndex = 0,
    int FileCount = 0,
    long FileConfirmedBytes = 0,
    long FileBytes = 0,
    long ConfirmedBytes = 0,
    long TotalBytes = 0,
    long RequestBytes = 0);
