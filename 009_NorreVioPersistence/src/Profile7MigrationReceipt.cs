using System;

namespace NorreVio.Persistence;

/// <summary>Transaction artifact recording a profile format migration.</summary>
internal sealed record Profile7MigrationReceipt(
    int FormatVersion,
    Guid ProfileId,
    int SourceFormat,
    int TargetFormat,
    long SourceRevision,
    long TargetRevision,
    string SourceSha256,
    string TargetSha256,
    string SourceBytesBase64,
    string SourceOwnerSha256,
    string Phase);
