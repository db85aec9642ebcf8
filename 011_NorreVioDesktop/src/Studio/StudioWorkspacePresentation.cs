/*
 * Turns a profile workspace result and the current application state into a view record for the
 * studio. The From factory chooses which document content to show based on the access kind. It
 * builds one publication summary line from the validation, durable and save state. It picks a
 * diagnostic by falling back through the result detail, the migration details and a message
 * specific to the access kind. Computed properties then derive whether editing is possible, an
 * access label, and page, slot and variant counts from that content.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public sealed record StudioWorkspacePresentation(
    Guid ProfileId,
    string Name,
    ProfileWorkspaceAccess Access,
    string? Diagnostic,
    bool CanRetry,
    NorreVio.Core.Domain.ProfileDocument? Content,
    string PublicationText)
{
    public bool AuthoringAvailable { get; init; }
    /// <summary>
    /// Editing needs both authoring and an edit-capable access kind, so EditCapable8 with
    /// AuthoringAvailable false is still read-only.
    /// </summary>
    public bool IsReadOnly => !AuthoringAvailable || Access is not (ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.EditCapable7);
    /// <summary>
    /// Any access value not listed here, including ones added later, shows the superseded label.
    /// </summary>
    public string AccessText => Access switch {
        ProfileWorkspaceAccess.EditCapable8 => "Profile8 workspace",
        ProfileWorkspaceAccess.EditCapable7 => "Historical Profile7 workspace",
        ProfileWorkspaceAccess.ReadOnly7 => "Read-only Profile7",
        ProfileWorkspaceAccess.ReadOnly8 => "Read-only Profile8",
        ProfileWorkspaceAccess.ReadOnly6 => "Read-only Profile6",
        ProfileWorkspaceAccess.RecoveryRequired => "Recovery required",
        ProfileWorkspaceAccess.Unsupported => "Unsupported Profile",
        ProfileWorkspaceAccess.NeedsDraftResolution => "Resolve pending changes",
        _ => "Workspace request superseded" };
    public int PageCount => Content?.Pages.Length ?? 0;
    public int IndependentSlotCount => Content?.IndependentSlots.Length ?? 0;
    /// <summary>
    /// Slot and variant counts walk SlotOwnership.EnumerateSlots again on every read, and both are
    /// zero when there is no content.
    /// </summary>
    public int SlotCount => Content is null ? 0 : NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(Content).Count();
    public int VariantCount => Content is null ? 0 : NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(Content).Sum(s => s.Slot.Variants.Length);

    public static StudioWorkspacePresentation From(ProfileWorkspaceResult result, string fallbackName,
        ProfileApplicationState state)
    {
        // For the edit-capable kinds and ReadOnly8, the live working state wins over the document
        // in the result. Every other kind reads the Profile7 read-only document first, then the
        // generic read-only content, and may end up null.
        NorreVio.Core.Domain.ProfileDocument? content = result.Access switch {
            ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.ReadOnly8 => state.Working?.Content ?? result.Document?.Content,
            _ => result.ReadOnly7?.Document.Content ?? result.ReadOnly?.Content };
        // With working r5, effective r4, durable r3 and a save present, the text reads "Working r5
        // · Effective r4 · {validation} · Durable r3 · Save {state}". The durable and save parts
        // are appended even when there is no validation.
        string pub = state.Validation is { } v
            ? $"Working r{v.WorkingRevision} · Effective r{v.EffectiveRevision} · {v.Validation}"
            : "No accepted editable publication";
        string publication = pub;
        publication += state.Durable is null ? " · Durable unavailable"
            : $" · Durable r{state.Durable.Content.Revision}";
        if (state.Save is not null)
            publication += $" · Save {state.Save.State}";
        // The name falls back to fallbackName when no content was found, and the first non-null
        // detail wins before the fixed per-access wording is used.
        return new StudioWorkspacePresentation(result.ProfileId, content?.Name ?? fallbackName, result.Access,
            result.Detail ?? result.Migration8?.Detail ?? result.Migration?.Detail ?? result.Access switch {
                ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.EditCapable7 => "Opened through the Application workspace contract.",
                ProfileWorkspaceAccess.ReadOnly8 => "Enter Edit mode to change this Profile.",
                ProfileWorkspaceAccess.ReadOnly7 => "The original Profile7 remains available for safe inspection.",
                ProfileWorkspaceAccess.ReadOnly6 => "The original Profile6 remains available for safe inspection.",
                _ => "No editable workspace was admitted." },
            result.RetryAvailable, content, publication);
    }
}
