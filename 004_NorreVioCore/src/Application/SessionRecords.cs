/*
 * Immutable records that carry session data. They hold a captured copy intent with its token and
 * both revisions, an import candidate tied to a session id, and the combined result of successor
 * startup.
 */
using System.Runtime.ExceptionServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

/// <summary>Exact accepted copy intent retained by the host across confirmation.</summary>
public sealed record WorkspaceCopyIntent(
    ProfileWorkspaceToken Workspace,
    long WorkingRevision,
    long EffectiveRevision);

public sealed record ImportCandidateContext(Guid SessionId, ImportCandidate Snapshot);

/// <summary>
/// Activation and Visibility are optional and default to null.
/// </summary>
public sealed record SuccessorStartupResult(
    SessionOpenResult Open,
    System.Collections.Immutable.ImmutableDictionary<Guid, ProfileMigrationResult> Migrations,
    RestorationEvaluation Restoration,
    ApplicationCommandResult? Activation = null,
    ApplicationCommandResult? Visibility = null);
