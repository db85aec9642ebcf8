using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

/// <summary>One profile document as the catalog sees it.</summary>
public sealed record CatalogEntry(string DocumentName, Guid? ProfileId, LoadStatus Status, string? Detail = null);

/// <summary>Outcome of scanning the document directory.</summary>
public sealed record ProfileCatalog(ImmutableArray<CatalogEntry> Entries, string? Error = null);
