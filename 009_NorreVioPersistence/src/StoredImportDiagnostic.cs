using System.Text.Json.Serialization;

using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>
/// A candidate's import diagnostic as stored.  The stored form carries
/// the owning page as a bare identifier, whether the location is
/// independent of any page, and the tactical state, all of which are
/// carried across <see cref="From"/> and <see cref="ToDiagnostic"/>.
/// </summary>
internal sealed record StoredImportDiagnostic(
    ImportIssue Code,
    string Detail,
    ImportSeverity Severity,
    Guid? PageId,
    bool Independent,
    Guid? SlotId,
    Guid? VariantId,
    Guid? AssetId,
    Binding? Binding,
    string? Assignment,
    string? ConflictingAssignment,
    int? Position,
    bool PageNavigation)
{
    public bool TacticalHold { get; init; }

    public bool TacticalNavigation { get; init; }

    /// <summary>
    /// Whether the diagnostic's overlay is hidden.  Omitted from the
    /// stored form when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HideOverlay { get; init; }

    /// <summary>
    /// Carries <paramref name="d"/>'s tactical state into a stored finding;
    /// see <see cref="StoredDiagnosticPresentation.Carry"/>.
    /// </summary>
    internal static StoredImportDiagnostic From(ImportDiagnostic d) =>
        StoredDiagnosticPresentation.Carry(d, new StoredImportDiagnostic(
            d.Code, d.Detail, d.Severity,
            (d.Location as PageLocalLocation)?.PageId, d.Location is IndependentLocation,
            d.SlotId, d.VariantId, d.AssetId, d.Binding, d.Assignment, d.ConflictingAssignment, d.Position,
            d.PageNavigation)
        {
            TacticalHold = d.TacticalHold,
            TacticalNavigation = d.TacticalNavigation,
            HideOverlay = d.HideOverlay
        });

    internal ImportDiagnostic ToDiagnostic() =>
        StoredDiagnosticPresentation.Restore(this, new ImportDiagnostic(
            Code, Detail, Severity,
            Independent ? new IndependentLocation() : PageId is { } page ? new PageLocalLocation(page) : null,
            SlotId, VariantId, AssetId)
        {
            Binding = Binding,
            Assignment = Assignment,
            ConflictingAssignment = ConflictingAssignment,
            Position = Position,
            PageNavigation = PageNavigation,
            TacticalHold = TacticalHold,
            TacticalNavigation = TacticalNavigation,
            HideOverlay = HideOverlay
        });
}
