using NorreVio.Core.Domain;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

/// <summary>Canonical 7A capability. Version and hash belong to the catalog-owned observation, not to IProfileStore.</summary>
public sealed record ProfileCatalogToken(Guid SessionId, Guid ProfileId, Guid ObservationId, string Sha256, int? FormatVersion);

/// <summary>Epoch-bound continuation capability for explicit read, migration, create and select commands.</summary>
public sealed record ProfileWorkspaceToken(Guid SessionId, Guid ProfileId, Guid RequestId, long RequestGeneration, long ProfileGeneration);

/// <summary>Local profile result sum. Session query invalidation does not erase local persistence outcomes.</summary>
public sealed record ProfileWorkspaceResult(ProfileWorkspaceAccess Access, Guid ProfileId, Guid RequestId, ProfileWorkspaceToken? Capability = null, CompleteApplicationProfile? Document = null, SafeProfile6Inspection? ReadOnly = null, Profile7MigrationResult? Migration = null, string? Detail = null){public SafeProfile7Inspection? ReadOnly7 {get;init;}public Profile8MigrationResult? Migration8 {get;init;}public InteractionProfileSelection? InteractionSelectionOrigin {get;init;}public InteractionProfileSelection? InteractionSelectionRoot {get;init;} internal bool InteractionGameplayReturn {get;init;}public bool RetryAvailable => ReadOnly is not null && Migration?.Status is Profile7MigrationStatus.Unavailable || ReadOnly is not null && Migration8?.Status is Profile8MigrationStatus.StorageError || ReadOnly7 is not null && Migration8?.Status is Profile8MigrationStatus.StorageError;}
