/*
 * Applies one sequenced Appearance edit for an editor and confirms that the Overlay page is on
 * screen. All work runs under the `gate` lock. ApplyAppearancePatch first checks the edit token,
 * page context, base and sequence. It then has ResolveAppearanceOperation turn the operation into
 * writes, rejects writes that conflict with the base, folds the rest onto the effective appearance
 * and validates the result. CommitAppearance then gives out new revisions, records an acceptance,
 * replaces the working and effective documents, queues a save, publishes and refreshes the
 * editor's base. WithAppearance rebuilds a complete profile of the matching format and registers
 * it through RememberComplete.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Applies one typed Appearance operation under an opaque edit authority issued by
    /// <see cref="BeginAppearanceEdit"/>. Requests are strictly sequenced per editor; a repeated request
    /// answers with its retained result.</summary>
    public AppearancePatchResult ApplyAppearancePatch(AppearancePatchRequest request)
    {
        // The null check runs before the lock, so a null request throws ArgumentNullException and
        // never reaches any editor state.
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            var editor = FindAppearanceEditor(request.EditToken);
            // A missing editor, an editor that is no longer current, or a different profile or
            // context generation all return StaleContext. This happens before the retention block
            // at the end, so these answers never change LastSequence, LastRequest or LastResult.
            if (editor is null || !AppearanceEditorCurrent(editor) ||
                request.ProfileId != editor.Token.PageContext.ProfileId ||
                request.ContextGeneration != editor.Token.PageContext.ContextGeneration)
                return Appearance(request.RequestSequence, AppearanceDisposition.StaleContext);
            // The repeat check comes before the base check. An accepted commit replaces
            // editor.Base, so a retry of that same request would otherwise fail as StaleBase
            // instead of receiving its retained result.
            if (editor.LastRequest == request && editor.LastResult is { } retained) return retained;
            if (request.ApplicationIssuedBaseToken != editor.Base.BaseToken ||
                request.ExpectedEffectiveRevision != editor.Base.EffectiveRevision)
                return Appearance(request.RequestSequence, AppearanceDisposition.StaleBase);
            // Only the next number in order is accepted. If LastSequence is 4, only 5 passes, and
            // both 4 and 6 get StaleSequence. `checked` turns overflow at the top of the range
            // into an OverflowException.
            if (request.RequestSequence != checked(editor.LastSequence + 1))
                return Appearance(request.RequestSequence, AppearanceDisposition.StaleSequence);

            var id = request.ProfileId;
            // The indexers throw if the profile has no entry, and `!` assumes that each document
            // is registered as a complete profile. Working and effective may be the same document.
            var effective = CompleteProfile(effectiveProfiles[id])!;
            var working = CompleteProfile(profiles[id])!;
            var writes = new List<AppearanceWrite>();
            // ResolveAppearanceOperation fills `writes` and returns a problem, or null when the
            // operation can be resolved.
            var problem = ResolveAppearanceOperation(request.Operation, editor.Base.Appearance, effective.Appearance,
                working.Appearance, writes);
            AppearancePatchResult result;
            // The order of checks is: a resolve problem, then conflicts, then an empty write list,
            // then validation of the applied result. The Conflict answer lists only the paths of
            // the writes that conflict.
            if (problem is not null)
                result = Appearance(request.RequestSequence, problem.Disposition, problem.Detail, problem.Fields,
                    problem.Presentation);
            else if (writes.Any(w => ConflictsWithAppearanceWrite(w, effective, editor.Base.Appearance, working)))
                result = Appearance(request.RequestSequence, AppearanceDisposition.Conflict, "Appearance changed.",
                    [.. writes.Where(w => ConflictsWithAppearanceWrite(w, effective, editor.Base.Appearance, working))
                        .Select(w => w.Path)]);
            else if (writes.Count == 0)
                result = Appearance(request.RequestSequence, AppearanceDisposition.NoChange);
            else
            {
                // The writes are folded left over the effective appearance, so each write sees the
                // result of the ones before it.
                var next = writes.Aggregate(effective.Appearance, (appearance, write) => write.Apply(appearance));
                if (Profile6Validation.AppearanceError(next, out var presentation) is { } invalid)
                    result = Appearance(request.RequestSequence, AppearanceDisposition.Invalid, invalid, default,
                        presentation);
                else
                    result = CommitAppearance(editor, request, effective, working, next);
            }
            // Every outcome that reaches this point is retained and advances LastSequence,
            // including Conflict, Invalid and NoChange. After a rejected request with sequence 5,
            // the next request must use 6.
            editor.LastSequence = request.RequestSequence;
            editor.LastRequest = request;
            editor.LastResult = result;
            return result;
        }
    }

    private AppearancePatchResult CommitAppearance(AppearanceEditor editor, AppearancePatchRequest request,
        CompleteApplicationProfile effective, CompleteApplicationProfile working, ProfileAppearance next)
    {
        var id = effective.Content.Id;
        // The effective profile takes the next revision. RememberComplete inside WithAppearance
        // raises the high-water mark to that revision. If working is a separate document, it then
        // gets high water + 2. With a high water of 10 and nothing higher, effective becomes 11
        // and working becomes 13.
        var revision = NextProfileRevision(id, 1);
        var changed = WithAppearance(effective, revision, next);
        var workingChanged = ReferenceEquals(working.Content, effective.Content)
            ? changed : WithAppearance(working, NextProfileRevision(id, 2), next);
        // Acceptance sequences are counted per profile and start at 1 when no earlier acceptance
        // exists.
        var previous = appearanceAcceptances.GetValueOrDefault(id);
        var acceptance = new AppearanceAcceptance(id, checked((previous?.Sequence ?? 0) + 1), revision, next);
        appearanceAcceptances[id] = acceptance;
        // The working and effective maps and the publication revisions are updated together, so
        // readers under the lock never see them out of step.
        profiles[id] = workingChanged.Content;
        effectiveProfiles[id] = changed.Content;
        profilePublication[id] = profilePublication[id] with
        { WorkingRevision = workingChanged.Content.Revision, EffectiveRevision = revision };
        // The save queue receives the effective document, while Publish receives the working
        // document.
        EnqueueProfileSave(changed.Content);
        Publish(workingChanged.Content);
        // NextRequestSequence is set to one past the accepted request, which matches the
        // `LastSequence + 1` rule that the caller records after this returns.
        editor.Base = CurrentAppearanceBase(editor) with { NextRequestSequence = checked(request.RequestSequence + 1) };
        return AppearanceResultPresentation.Attach(new AppearancePatchResult(AppearanceDisposition.Accepted,
            request.RequestSequence, editor.Base, acceptance, revision), null);
    }

    /// <summary>The Overlay host's confirmation that the current publication's Page is on screen.</summary>
    public bool ReportOverlayPresented(OverlayHostToken host, long publicationSequence, Guid profileId,
        long contextGeneration, Guid pageId, long pageGeneration, bool layoutAvailable, OverlayPageGeometry? geometry)
    {
        lock (gate)
        {
            // Every identifier must match the current host, publication, profile, page and
            // generations. Any mismatch, or a closing session, returns false and leaves all state
            // untouched.
            if (closing || host != overlayHostToken || publicationSequence != revision ||
                profileId != OverlayProfile || pageId != OverlayPage ||
                contextGeneration != GameplayContext || pageGeneration != pageContextGeneration)
                return false;
            // `changed` is computed before the flags are set. A second identical confirmation
            // therefore does not publish again, although it can still confirm geometry.
            var changed = !visibleConfirmed || !overlayVisibilityKnown;
            visibleConfirmed = true;
            overlayVisibilityKnown = true;
            // Geometry is confirmed only when a radial exists, layout is available and geometry
            // was supplied.
            if (radial is not null && layoutAvailable && geometry is not null)
                ConfirmRadialGeometry(geometry, true);
            if (changed) Publish();
            return true;
        }
    }

    private CompleteApplicationProfile WithAppearance(CompleteApplicationProfile full, long revision,
        ProfileAppearance appearance)
    {
        // Only the revision of the content changes. Every other content field is carried over.
        var content = full.Content with { Revision = revision };
        // Format versions 8 and 7 use their own documents, and any other version goes down the
        // Profile6 path. The `!` assumes that the document for the reported format is present.
        return RememberComplete(full.FormatVersion switch
        {
            8 => new CompleteApplicationProfile(full.Profile8! with { Content = content, Appearance = appearance }),
            7 => new CompleteApplicationProfile(full.Profile7! with { Content = content, Appearance = appearance }),
            _ => new CompleteApplicationProfile(full.Profile6! with { Content = content, Appearance = appearance }),
        });
    }
}
