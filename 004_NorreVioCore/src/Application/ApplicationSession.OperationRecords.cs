/*
 * Defines the private records and small mutable classes that `ApplicationSession` uses to track
 * in-flight work: desktop appearance, overlay retirement, Profile preparation, copy capture,
 * workspace transitions, recordings, save snapshots and startup activation. Several of them own a
 * linked CancellationTokenSource, so ending the session lifetime cancels the work they describe.
 * The reporting scope is the one type here with behaviour beyond storage: disposing it decrements
 * the session's reporting-panel count under `gate` and republishes the input context.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{

    private sealed record DesktopAppearanceEntry(
        PageContextToken Page,
        long ProfileIntent,
        long ActivationRequest,
        OverlayHostToken Host,
        long InteractionIntent);

    internal sealed record OverlayRetirementReceipt(
        OverlayHostRequest Request,
        Task<string> Completion);

    private sealed class PreparingProfile(
        ProfileDocument profile,
        long context,
        CancellationToken lifetime)
    {
        /// <summary>
        /// A fresh id per instance tells preparations apart even when two of them hold the same
        /// Profile.
        /// </summary>
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly ProfileDocument Profile = profile;
        internal readonly long Context = context;
        /// <summary>
        /// Linked to the session lifetime, so the session ending cancels the preparation. It can
        /// also be cancelled on its own.
        /// </summary>
        internal readonly CancellationTokenSource Cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        /// <summary>
        /// Every preparation starts out pending.
        /// </summary>
        internal bool Pending = true;
        internal string? Error;
    }

    private sealed record CopyCapture(
        ProfileCopyReadiness Readiness,
        IDisposable?[] Held,
        CancellationToken Token)
    {
        /// <summary>
        /// Starts empty for each capture.
        /// </summary>
        public List<IDisposable> Reads { get; } = [];
        public EffectiveAudioValidation? AudioProof { get; set; }
    }

    private sealed class WorkspaceTransition(
        ProfileCatalogToken catalog,
        CancellationToken lifetime,
        CancellationToken caller,
        long requestedInteractionIntent)
    {
        internal readonly ProfileCatalogToken Catalog = catalog;
        internal long RequestedInteractionIntent = requestedInteractionIntent;
        internal long RequestGeneration;
        internal long ProfileIntent;
        internal RestorationContextToken? RequestedContext;
        /// <summary>
        /// Linked to both the session lifetime and the caller, so either one cancels the
        /// transition.
        /// </summary>
        internal readonly CancellationTokenSource Cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(lifetime, caller);
        internal ProfileWorkspaceResult? PreviousWorkspace;
        internal InteractionProfileSelection? SelectionOrigin;
        internal bool InteractionGameplayReturn;
        internal RestorationContextToken? InteractionContext;
        internal long InteractionIntent;
        internal long PageGeneration;
        internal Task<ProfileWorkspaceResult>? Work;
    }

    private sealed class OwnedRecording(
        RecordingState state,
        CancellationTokenSource cancellation)
    {
        public RecordingState State = state;
        public readonly CancellationTokenSource Cancellation = cancellation;
        public IAudioRecordingOperation? Capture;
        public string? Invalidated;
        public long? PublishedRevision;
        public OriginalAudioDuration? CapturedGeometry;
        public Task<AssetHealth>? Validation;
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting continuations from running inline on the
        /// thread that sets the result.
        /// </summary>
        public readonly TaskCompletionSource<RecordingResult> Completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly List<RecordingApplicationEvent> Lifecycle = [];

        /// <summary>
        /// Appends in call order and stamps each entry with raw Stopwatch ticks rather than
        /// wall-clock time.
        /// </summary>
        public void Trace(string phase, long? revision = null) =>
            Lifecycle.Add(new RecordingApplicationEvent(
                Stopwatch.GetTimestamp(),
                phase,
                revision));
    }

    private sealed class ReportingCommandScope(ApplicationSession owner) : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose.
        /// </summary>
        private ApplicationSession? session = owner;

        public void Dispose()
        {
            // The Exchange hands the owner to exactly one caller, so `reportingPanels` is
            // decremented once however many times or threads call Dispose.
            var owner = Interlocked.Exchange(ref session, null);
            if (owner is null) return;

            lock (owner.gate)
            {
                --owner.reportingPanels;
                // Republishes the input context after the panel count drops.
                owner.PublishInputContext(true);
            }
        }
    }

    /// <summary>
    /// Appearance sequence and context generation default to zero when they are not supplied.
    /// </summary>
    private sealed record ProfileSaveSnapshot(
        ProfileDocument Content,
        CompleteApplicationProfile Full,
        long AppearanceSequence = 0,
        long ContextGeneration = 0);

    private sealed record StartupActivation(
        ApplicationSettings Settings,
        RestorationContextToken Context,
        RestorationProfileEvidence Evidence,
        bool Visibility,
        CancellationToken Cancellation);
}
