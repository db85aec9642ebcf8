using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// An export request for a committed Profile: its copy readiness, the
/// navigation stamp, and the name shown to the user.
/// </summary>
public sealed record StudioInspectionExportIntent(
    ProfileCopyReadiness Source,
    long Navigation,
    string Name);

/// <summary>
/// A Profile edit intent: the workspace copy, the navigation stamp, the name,
/// and an optional cover reference.
/// </summary>
public sealed record StudioProfileIntent(
    WorkspaceCopyIntent Copy,
    long Navigation,
    string Name,
    ProfileCoverReference? Cover);
