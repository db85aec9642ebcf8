using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

/// <summary>Boundary result from opening or replacing the application session.</summary>
public sealed record SessionOpenResult(
    ApplicationSession? Session,
    LoadStatus SettingsStatus,
    ImmutableArray<CatalogEntry> Profiles,
    string? Error = null);
