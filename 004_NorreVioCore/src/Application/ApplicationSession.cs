/*
 * Manages the single-session Appearance edit authority for a Profile, serialises Profile saves
 * behind any pending cover save, and reports shutdown retirement diagnostics. BeginAppearanceEdit
 * checks the context generation and eligibility under the shared gate lock, then issues a token
 * into one of two slots: editor or position drag. FindAppearanceEditor, AppearanceEditorCurrent
 * and FenceAppearanceContexts later re-check those slots and drop any that are stale.
 * ResolveAppearanceOperation merges one typed operation against the base, effective and working
 * appearances and collects the resulting writes. The retirement properties and helpers read
 * operation, output and PTT failure state under the same gate.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Saves a pending cover operation for the same content id before the snapshot. The pending
    /// save is used only if it matches the snapshot's context generation, uses format version 7 or
    /// 8, and has the same cover. If the snapshot's content is the same reference as the pending
    /// target's content, the pending save's result is returned. Otherwise the snapshot is saved on
    /// its own afterwards.
    /// </summary>
    private async Task<DocumentWrite> SaveProfileSnapshotAsync(ProfileSaveSnapshot snapshot)
    {
        PendingCoverSave? pending;
        // The lookup happens under the gate, but the awaits below run outside it, because a lock
        // cannot be held across an await.
        lock (gate)
        {
            pending = pendingCoverSaves.GetValueOrDefault(snapshot.Content.Id);
        }
        if (pending is not null)
        {
            // A null Full makes FormatVersion null, which fails the 7-or-8 pattern, so the
            // Full.Cover access after it is only reached when Full is non-null.
            if (snapshot.ContextGeneration != pending.Target.ContextGeneration ||
                snapshot.Full?.FormatVersion is not (7 or 8) ||
                snapshot.Full.Cover != pending.Target.Full.Cover)
            {
                return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.NotCommitted,
                        "Pending cover operation and captured complete save context disagree."),
                    "Persistence.CompleteSave.CoverContextMismatch");
            }
            var result = await SaveCompleteProfileSnapshotAsync(pending.Target, pending).ConfigureAwait(false);
            // A save that is not committed leaves the pending entry and its held assets in place
            // for a later attempt.
            if (result.Outcome != CommitOutcome.Committed) return result;
            lock (gate)
            {
                // Another pending cover save may have replaced this entry during the await, so
                // only the instance that was just saved is removed.
                if (ReferenceEquals(pendingCoverSaves.GetValueOrDefault(snapshot.Content.Id), pending))
                {
                    pendingCoverSaves.Remove(snapshot.Content.Id);
                    ReleaseAssets(pending.Held);
                    // Held is emptied after release so the same assets cannot be released a second
                    // time through this entry.
                    pending.Held = [];
                }
            }
            // The pending target already wrote this exact content instance, so saving it again is
            // skipped.
            if (ReferenceEquals(snapshot.Content, pending.Target.Content)) return result;
        }
        return await SaveCompleteProfileSnapshotAsync(snapshot).ConfigureAwait(false);
    }

    /// <summary>
    /// This is a narrower authority used only for position drags. It requires the lifecycle flag, a
    /// store, a Complete8 profile, and a 64-character DurableSha256. A Profile with no workspace
    /// access entry passes; a Profile with an entry passes only when that entry is EditCapable8.
    /// </summary>
    private bool PositionMutationAllowed(Guid id)
    {
        var result = Profile8LifecycleEnabled && ApplicationStore8 is not null &&
                     Complete8(effectiveProfiles.GetValueOrDefault(id)) is not null &&
                     profile6Persistence.GetValueOrDefault(id)?.DurableSha256 is { Length: 64 } primary &&
                     (!workspaceAccess.TryGetValue(id, out var access) ||
                      access == ProfileWorkspaceAccess.EditCapable8);
        return result;
    }

    /// <summary>
    /// Returns the first failing reason in a fixed order, or null when editing is allowed. Later
    /// checks rely on earlier ones; for example, OverlayPage is checked for null before callers
    /// dereference it.
    /// </summary>
    private string? AppearanceEligibilityError(Guid id, AppearanceEditKind kind = AppearanceEditKind.Editor)
    {
        if (!SuccessorLifecycleEnabled)
            return "Complete Profile successor authoring is unavailable.";
        if (closing || deletedProfiles.Contains(id))
            return "The Profile lifetime is closing.";
        if (ProfileTransitionBlocked(id))
            return "The Profile edit-entry transition is pending.";
        // && binds tighter than ||, so the editor kind needs ProfileMutationAllowed. A position
        // drag may fall back to PositionMutationAllowed instead.
        if (!(ProfileMutationAllowed(id) || kind == AppearanceEditKind.PositionDrag && PositionMutationAllowed(id)))
            return "A current edit-capable Profile is required; read-only inspection grants no Appearance authority.";
        if (OverlayProfile != id || profileTransitionPending)
            return "The intended Profile must be the current active or temporary Appearance context.";
        if (!interactionState || interactionTransition)
            return "Appearance editing requires settled Interaction.";
        if (!effectiveProfiles.TryGetValue(id, out var profile) || profile.Pages.IsEmpty || OverlayPage is null)
            return "An effective Page is required.";
        if (unavailableEffectiveProfiles.Contains(id))
            return "Effective Profile validation is unavailable.";
        var validation = ConfigurationValidation.Error(profile, settings);
        // A configuration validation error takes precedence; successor eligibility is checked only
        // when configuration validation returns null.
        return validation is null ? SuccessorEligibilityError(profile) : validation;
    }

    /// <summary>Issues an opaque generation-scoped Appearance edit authority.</summary>
    public AppearanceEditResult BeginAppearanceEdit(Guid profileId, long expectedContextGeneration,
        AppearanceEditKind kind = AppearanceEditKind.Editor)
    {
        lock (gate)
        {
            // Enum.IsDefined rejects integers cast to the enum that name no member.
            if (!Enum.IsDefined(kind)) return new(AppearanceDisposition.Invalid, null, "Unknown edit kind.");
            // A context generation that does not match is reported as StaleContext with no reason
            // text, before any eligibility work is done.
            if (expectedContextGeneration != restorationContext.ContextGeneration)
                return new(AppearanceDisposition.StaleContext, null, null);
            if (AppearanceEligibilityError(profileId, kind) is { } eligibilityError)
                return new(AppearanceDisposition.Ineligible, null, eligibilityError);

            // The editor and the drag use separate slots, so one authority of each kind can exist
            // at the same time.
            var existing = kind == AppearanceEditKind.Editor ? appearanceEditor : appearanceDrag;
            // Calling begin again while the existing authority is still current returns that
            // authority's Base unchanged rather than issuing a new token.
            if (existing is not null && AppearanceEditorCurrent(existing))
                return new(AppearanceDisposition.NoChange, existing.Base, null);
            // Exhaustion is checked first so the checked increment below cannot throw.
            if (appearanceEditorGeneration == long.MaxValue)
                return new(AppearanceDisposition.RevisionExhausted, null, null);

            long nextGeneration = checked(appearanceEditorGeneration + 1);
            // OverlayPage.Value is non-null here because AppearanceEligibilityError returned null,
            // and it rejects a null OverlayPage.
            var pageContext = new PageContextToken(profileId, OverlayPage.Value, restorationContext.ContextGeneration,
                pageContextGeneration);
            var token = new AppearanceEditToken(Guid.NewGuid(), pageContext, nextGeneration,
                appearanceGeometryGeneration, kind);
            var profile = CompleteProfile(effectiveProfiles[profileId])!;
            // The first base uses sequence 1; each RefreshAppearanceBase later issues LastSequence
            // + 1.
            var baseToken = new AppearanceBase(token, Guid.NewGuid(), profile.Content.Revision, 1,
                profile.Appearance);
            var editor = new AppearanceEditor(token, profileIntentSequence, baseToken,
                settings.OverlayLocal.PreferredMonitor);
            // The generation counter is advanced only after every object has been built, so a
            // throw above leaves the counter and both slots unchanged.
            appearanceEditorGeneration = nextGeneration;
            if (kind == AppearanceEditKind.Editor) appearanceEditor = editor;
            else appearanceDrag = editor;
            return new(AppearanceDisposition.Accepted, baseToken, null);
        }
    }

    /// <summary>
    /// Checks the editor slot, then the drag slot; a token that matches neither returns null.
    /// </summary>
    private AppearanceEditor? FindAppearanceEditor(AppearanceEditToken token)
    {
        if (token == appearanceEditor?.Token) return appearanceEditor;
        return token == appearanceDrag?.Token ? appearanceDrag : null;
    }

    /// <summary>
    /// An authority stays current only while its Profile still passes eligibility for its kind, its
    /// page context is current, and the profile intent sequence has not moved since it was issued.
    /// </summary>
    private bool AppearanceEditorCurrent(AppearanceEditor editor)
    {
        return AppearanceEligibilityError(editor.Token.PageContext.ProfileId, editor.Token.Kind) is null &&
               AppearancePageCurrent(editor.Token.PageContext) &&
               editor.ProfileIntent == profileIntentSequence;
    }

    /// <summary>Captures a complete rollback replacement without presenting or persisting a change.</summary>
    public AppearanceEditResult RefreshAppearanceBase(AppearanceEditToken token)
    {
        lock (gate)
        {
            var editor = FindAppearanceEditor(token);
            if (editor is null || !AppearanceEditorCurrent(editor))
                return new(AppearanceDisposition.StaleContext, null, null);
            // This guard keeps the checked LastSequence + 1 in CurrentAppearanceBase from
            // overflowing.
            if (editor.LastSequence == long.MaxValue)
                return new(AppearanceDisposition.RevisionExhausted, null, null);
            // The base is replaced but nothing is presented or persisted.
            editor.Base = CurrentAppearanceBase(editor);
            return new(AppearanceDisposition.Accepted, editor.Base, null);
        }
    }

    /// <summary>
    /// Builds a base with a fresh Guid and the Profile's current revision and appearance. For
    /// example, a LastSequence of 4 gives a base sequence of 5.
    /// </summary>
    private AppearanceBase CurrentAppearanceBase(AppearanceEditor editor)
    {
        var profile = CompleteProfile(effectiveProfiles[editor.Token.PageContext.ProfileId])!;
        return new(editor.Token, Guid.NewGuid(), profile.Content.Revision, checked(editor.LastSequence + 1),
            profile.Appearance);
    }

    /// <summary>Releases one opaque Appearance authority when its adopter preview closes.</summary>
    public void EndAppearanceEdit(AppearanceEditToken token)
    {
        lock (gate)
        {
            // The two slots are cleared independently; a token that matches neither slot is a
            // no-op.
            if (appearanceEditor?.Token == token) appearanceEditor = null;
            if (appearanceDrag?.Token == token) appearanceDrag = null;
        }
    }

    private void RetireAppearanceEditing(Guid? id = null)
    {
        // A null id clears both slots; otherwise only the slots whose token belongs to that
        // Profile are cleared.
        if (id is null || appearanceEditor?.Token.PageContext.ProfileId == id) appearanceEditor = null;
        if (id is null || appearanceDrag?.Token.PageContext.ProfileId == id) appearanceDrag = null;
    }

    /// <summary>
    /// Drops inactive appearance, editor and drag contexts that are no longer current, and bumps
    /// the geometry generation when the preferred monitor changes.
    /// </summary>
    private void FenceAppearanceContexts()
    {
        if (inactiveAppearance is not null && !InactiveAppearanceCurrent(inactiveAppearance))
            inactiveAppearance = null;
        if (appearanceObservedMonitor != settings.OverlayLocal.PreferredMonitor)
        {
            appearanceObservedMonitor = settings.OverlayLocal.PreferredMonitor;
            // At long.MaxValue the generation cannot advance, so all editing is retired instead.
            if (appearanceGeometryGeneration == long.MaxValue) RetireAppearanceEditing();
            else appearanceGeometryGeneration++;
            // The drag slot is cleared on every monitor change. The editor slot survives if it is
            // still current.
            appearanceDrag = null;
        }
        if (appearanceEditor is not null && !AppearanceEditorCurrent(appearanceEditor))
            appearanceEditor = null;
        if (appearanceDrag is not null && !AppearanceEditorCurrent(appearanceDrag))
            appearanceDrag = null;
    }

    /// <summary>Invalidates pre-positioning geometry evidence without allocating a new edit authority. The
    /// frontend must supply evidence again for the current Appearance context before an Overlay drag commits.</summary>
    public bool InvalidateAppearanceGeometry(PageContextToken context)
    {
        // A stale page context returns false and leaves the geometry generation and the drag slot
        // unchanged.
        lock (gate)
        {
            if (!AppearancePageCurrent(context)) return false;
            // The generation is bumped the same way as in FenceAppearanceContexts: it saturates by
            // retiring all editing rather than overflowing.
            if (appearanceGeometryGeneration == long.MaxValue) RetireAppearanceEditing();
            else appearanceGeometryGeneration++;
            appearanceDrag = null;
            return true;
        }
    }

    /// <summary>
    /// Maps each of the four styles to its aesthetics; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static StyleAesthetics Style(ProfileAppearance appearance, OverlayStyle style) => style switch
    {
        OverlayStyle.Classic => appearance.Classic,
        OverlayStyle.Modern => appearance.Modern,
        OverlayStyle.Glass => appearance.Glass,
        OverlayStyle.Tactical => appearance.Tactical,
        _ => throw new ArgumentOutOfRangeException(nameof(style))
    };

    /// <summary>
    /// The inverse of Style: returns a copy of the appearance with only the chosen style's
    /// aesthetics replaced.
    /// </summary>
    private static ProfileAppearance WithStyle(ProfileAppearance appearance, OverlayStyle style, StyleAesthetics value)
    {
        return style switch
        {
            OverlayStyle.Classic => appearance with { Classic = value },
            OverlayStyle.Modern => appearance with { Modern = value },
            OverlayStyle.Glass => appearance with { Glass = value },
            OverlayStyle.Tactical => appearance with { Tactical = value },
            _ => throw new ArgumentOutOfRangeException(nameof(style))
        };
    }

    /// <summary>
    /// Describes a rejected operation; ResolveAppearanceOperation returns null instead of one of
    /// these on success.
    /// </summary>
    private sealed record AppearanceProblem(AppearanceDisposition Disposition, string? Detail,
        ImmutableArray<AppearanceFieldPath> Fields, PresentationText? Presentation);

    /// <summary>
    /// basis is the edit base, effective is the currently stored appearance, and working
    /// accumulates this operation's changes. working is a by-value parameter, so its reassignments
    /// stay inside this call, and results reach the caller only through writes.
    /// </summary>
    private static AppearanceProblem? ResolveAppearanceOperation(AppearanceOperation operation,
        ProfileAppearance basis, ProfileAppearance effective, ProfileAppearance working,
        List<AppearanceWrite> writes)
    {
        // Uses the type's default equality comparer, so records compare by value.
        static bool Different<T>(T current, T expected) => !EqualityComparer<T>.Default.Equals(current, expected);

        // Rejects with a Conflict on the SelectedStyle field when the base's selected style is not
        // the one the operation expects.
        AppearanceProblem? StaleStyle(OverlayStyle expected)
        {
            if (basis.SelectedStyle == expected) return null;
            return new(AppearanceDisposition.Conflict, "Selected style changed.",
                [new(AppearanceField.SelectedStyle)],
                PresentationText.Text("Appearance.Reason.SelectedStyleChanged", "Selected style changed."));
        }

        // A null value is skipped. If the field changed between basis and effective, a working
        // value that already differs from both basis and value is kept. Example: basis 1.0,
        // effective 1.2, working 1.2, value 1.5 gives no write; value 1.2 is written. If basis
        // equals effective, the value is written only when it differs from basis.
        void Add<T>(AppearanceField field, Func<ProfileAppearance, T> get, Func<ProfileAppearance, T, ProfileAppearance> set,
            T value, OverlayStyle? style)
        {
            if (value is null) return;
            if (Different(get(basis), get(effective)))
            {
                var current = get(working);
                if (Different(current, get(basis)) && Different(current, value)) return;
                working = set(working, value);
                // Each write carries a getter and a setter bound to this value, so it can be
                // re-applied to another appearance.
                writes.Add(new(new(field, style), a => get(a)!, a => set(a, value), value!));
                return;
            }
            if (!Different(get(basis), value)) return;
            working = set(working, value);
            writes.Add(new(new(field, style), a => get(a)!, a => set(a, value), value!));
        }

        // Applies each non-null field to the named style's aesthetics in a fixed order; null
        // fields are left untouched.
        void AddFields(OverlayStyle fieldStyle, AppearanceAestheticFields fieldValues)
        {
            if (fieldValues.FontFamily is { } fontFamily)
                Add(AppearanceField.FontFamily, a => Style(a, fieldStyle).FontFamily,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { FontFamily = v }),
                    fontFamily, fieldStyle);
            if (fieldValues.FontSizeDip is { } fontSize)
                Add(AppearanceField.FontSizeDip, a => Style(a, fieldStyle).FontSizeDip,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { FontSizeDip = v }),
                    fontSize, fieldStyle);
            if (fieldValues.FontWeight is { } fontWeight)
                Add(AppearanceField.FontWeight, a => Style(a, fieldStyle).FontWeight,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { FontWeight = v }),
                    fontWeight, fieldStyle);
            if (fieldValues.TextRgb is { } textColor)
                Add(AppearanceField.TextRgb, a => Style(a, fieldStyle).TextRgb,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { TextRgb = v }),
                    textColor, fieldStyle);
            if (fieldValues.SecondaryTextRgb is { } secondaryTextColor)
                Add(AppearanceField.SecondaryTextRgb, a => Style(a, fieldStyle).SecondaryTextRgb,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { SecondaryTextRgb = v }),
                    secondaryTextColor, fieldStyle);
            if (fieldValues.BackgroundRgb is { } backgroundColor)
                Add(AppearanceField.BackgroundRgb, a => Style(a, fieldStyle).BackgroundRgb,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { BackgroundRgb = v }),
                    backgroundColor, fieldStyle);
            if (fieldValues.BackgroundOpacity is { } backgroundOpacity)
                Add(AppearanceField.BackgroundOpacity, a => Style(a, fieldStyle).BackgroundOpacity,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { BackgroundOpacity = v }),
                    backgroundOpacity, fieldStyle);
            if (fieldValues.AccentRgb is { } accentColor)
                Add(AppearanceField.AccentRgb, a => Style(a, fieldStyle).AccentRgb,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { AccentRgb = v }),
                    accentColor, fieldStyle);
            if (fieldValues.BorderRgb is { } borderColor)
                Add(AppearanceField.BorderRgb, a => Style(a, fieldStyle).BorderRgb,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { BorderRgb = v }),
                    borderColor, fieldStyle);
            if (fieldValues.BorderOpacity is { } borderOpacity)
                Add(AppearanceField.BorderOpacity, a => Style(a, fieldStyle).BorderOpacity,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { BorderOpacity = v }),
                    borderOpacity, fieldStyle);
            if (fieldValues.BorderWidthDip is { } borderWidth)
                Add(AppearanceField.BorderWidthDip, a => Style(a, fieldStyle).BorderWidthDip,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { BorderWidthDip = v }),
                    borderWidth, fieldStyle);
            if (fieldValues.CornerRadiusDip is { } cornerRadius)
                Add(AppearanceField.CornerRadiusDip, a => Style(a, fieldStyle).CornerRadiusDip,
                    (a, v) => WithStyle(a, fieldStyle, Style(a, fieldStyle) with { CornerRadiusDip = v }),
                    cornerRadius, fieldStyle);
        }

        switch (operation)
        {
            case SetAppearanceStyle s:
                Add(AppearanceField.SelectedStyle, a => a.SelectedStyle, (a, v) => a with { SelectedStyle = v }, s.Style, null);
                break;
            case SetAppearanceScale scale:
                Add(AppearanceField.Scale, a => a.Scale, (a, v) => a with { Scale = v }, scale.Scale, null);
                break;
            case SetAppearancePosition position:
                Add(AppearanceField.Position, a => a.Position, (a, v) => a with { Position = v }, position.Position, null);
                break;
            case SetAppearanceOrientation orientation:
                if (StaleStyle(basis.SelectedStyle) is { } staleOrientation)
                    return staleOrientation;
                // Orientation is rejected whenever the effective selected style is Tactical.
                if (effective.SelectedStyle == OverlayStyle.Tactical)
                    return new(AppearanceDisposition.Invalid, "Orientation applies only to list styles.",
                        default, PresentationText.Text("Appearance.Reason.ListOrientationOnly", "Orientation applies only to list styles."));
                Add(AppearanceField.Orientation, a => a.Orientation, (a, v) => a with { Orientation = v },
                    orientation.Orientation, null);
                break;
            case SetStyleAestheticFields fields:
                if (StaleStyle(fields.Style) is { } staleFields)
                    return staleFields;
                if (fields.Fields is null) return new(AppearanceDisposition.Invalid,
                    "Typed aesthetic fields are required.", default,
                    PresentationText.Text("Appearance.Reason.FieldsRequired", "Typed aesthetic fields are required."));
                AddFields(fields.Style, fields.Fields);
                break;
            case ResetCurrentAppearancePreset preset:
                if (StaleStyle(preset.ExpectedStyle) is { } stalePreset)
                    return stalePreset;
                // Only preset version 1 is supported, and basis, effective and working must all
                // still carry that version for the expected style.
                if (preset.PresetVersion != 1 ||
                    Style(basis, preset.ExpectedStyle).PresetVersion != preset.PresetVersion ||
                    Style(effective, preset.ExpectedStyle).PresetVersion != preset.PresetVersion ||
                    Style(working, preset.ExpectedStyle).PresetVersion != preset.PresetVersion)
                    return new(AppearanceDisposition.Conflict, "Preset version changed or is unsupported.",
                        [new(AppearanceField.PresetVersion, preset.ExpectedStyle)],
                        PresentationText.Text("Appearance.Reason.PresetChanged", "Preset version changed or is unsupported."));
                // A reset is expressed as writing every default preset field through AddFields, so
                // the same merge rules as a manual edit apply.
                var defaultStyle = AppearancePresets.Default(preset.ExpectedStyle);
                var defaultFields = new AppearanceAestheticFields(defaultStyle.FontFamily, defaultStyle.FontSizeDip,
                    defaultStyle.FontWeight, defaultStyle.TextRgb, defaultStyle.SecondaryTextRgb,
                    defaultStyle.BackgroundRgb, defaultStyle.BackgroundOpacity, defaultStyle.AccentRgb, defaultStyle.BorderRgb,
                    defaultStyle.BorderOpacity, defaultStyle.BorderWidthDip, defaultStyle.CornerRadiusDip);
                AddFields(preset.ExpectedStyle, defaultFields);
                break;
            default:
                return new(AppearanceDisposition.Invalid, "Unsupported typed appearance operation.",
                    default, PresentationText.Text("Appearance.Reason.UnsupportedOperation", "Unsupported typed appearance operation."));
        }
        // Success does not imply a change: writes may still be empty when every value already
        // matched.
        return null;
    }

    /// <summary>Unresolved output summary for shutdown.</summary>
    public OutputRetirementSummary? OutputRetirement
    {
        get
        {
            // The summary is recomputed under the gate on every read.
            lock (gate) return OutputRetirementLocked();
        }
    }

    /// <summary>Count of completed but unretired operations.</summary>
    public int PendingRetirements
    {
        get
        {
            // Counts operations whose completion task has finished but whose retirement task has
            // not.
            lock (gate) return operations.Count(o => o.Completion.IsCompleted && !o.Retirement.IsCompleted);
        }
    }

    /// <summary>Unresolved PTT cleanup diagnostic.</summary>
    public string? PttRetirement
    {
        get
        {
            lock (gate) return unresolvedPtt;
        }
    }

    /// <summary>Background retirement observation.</summary>
    public Task<ImmutableArray<string>>? PttRetirementObservation
    {
        get
        {
            lock (gate) return pttJoin;
        }
    }

    private void RetainOutputFailure(IAudioOperation operation, OutputCleanupFailure failure)
    {
        // The failure is folded into the stored summary, and the operation is also kept so it can
        // be checked again later.
        unresolvedOutputs = IncludeOutputFailure(unresolvedOutputs, operation.Id, failure);
        RetainRecheckableOutput(operation, failure);
    }

    /// <summary>
    /// The first failure creates a summary with that id and failure and a count of 1. Later
    /// failures only raise the count, which saturates at ulong.MaxValue and sets CountOverflowed.
    /// For example, a count already at ulong.MaxValue stays there and the flag becomes true.
    /// </summary>
    private static OutputRetirementSummary IncludeOutputFailure(OutputRetirementSummary? summary,
        Guid id, OutputCleanupFailure failure)
        => summary is null
            ? new OutputRetirementSummary(id, failure, 1, false)
            : summary with
            {
                UnresolvedCount = summary.UnresolvedCount == ulong.MaxValue ? ulong.MaxValue
                    : summary.UnresolvedCount + 1,
                CountOverflowed = summary.CountOverflowed || summary.UnresolvedCount == ulong.MaxValue
            };

    /// <summary>
    /// The caller must hold the gate. Operations that completed successfully with retirement
    /// pending and an output cleanup failure are added to a local copy, so unresolvedOutputs itself
    /// is not changed.
    /// </summary>
    private OutputRetirementSummary? OutputRetirementLocked()
    {
        var result = unresolvedOutputs;
        foreach (var operation in operations)
            if (operation.Completion is { IsCompletedSuccessfully: true,
                    Result.RetirementPending: true, Result.OutputCleanup: { } failure })
                result = IncludeOutputFailure(result, operation.Id, failure);
        return result;
    }

    /// <summary>
    /// Merges the given errors with playback, context, output and PTT failures, removes duplicate
    /// texts, and joins them with "; ". It returns null when there are no failures.
    /// </summary>
    private string? RetirementError(IEnumerable<string> errors)
    {
        var ptt = CurrentPttFailure();
        var output = OutputRetirementLocked();
        var failures = errors
            .Concat(playbackRetirementFailures.Values)
            .Concat(contextRetirementFailures.Values)
            .Concat(output is null ? [] : new[] { output.Detail })
            .Concat(ptt is null ? [] : new[] { ptt })
            .Distinct()
            .ToArray();
        return failures.Length == 0 ? null : string.Join("; ", failures);
    }

    private string? CurrentPttFailure()
    {
        if (unresolvedPtt is null) return null;
        // The stored PTT failure is reported only while the playback coordinator has pending
        // technical work or any state entry has an error or is owned down with zero demands.
        // Otherwise it is suppressed, though the field stays set.
        if (playbackCoordinator.PendingTechnicalWork == 0 &&
            !playbackCoordinator.State.Any(k => k.Error is not null || k.OwnedDown && k.Demands == 0))
            return null;
        return unresolvedPtt;
    }
}
