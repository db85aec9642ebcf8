/*
 * Builds and tears down the desktop product. It validates the two roots, opens the settings and
 * profile stores and an application session, then wires keyboard input, the Studio view model and
 * the overlay on the WPF dispatcher, and returns an owner holding them. If building the
 * dispatcher-side pieces fails, every resource acquired so far is cleaned up and all errors are
 * thrown together. Shutdown runs once on the dispatcher and its task is stored, so later callers
 * share the same result. A desktop lifetime, attached at most once, sends exit and exit-settings
 * conflict resolution back through ShutdownAsync and ResolveExitSettingsAsync.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Overlay;
using NorreVio.Persistence;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Owns the complete product lifecycle, disposing partially acquired resources in reverse order
/// and coordinating conservative exit handling for user-defined PTT bindings.
/// </summary>
public sealed class StudioProductComposition : IAsyncDisposable {
    /// <summary>
    /// Thread that owns the window, model, input and overlay; ShutdownAsync moves onto it so that
    /// reading and setting closing happen on one thread.
    /// </summary>
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Returns null when the provider closed cleanly, or error text otherwise; it is called during
    /// shutdown and during failed-startup cleanup.
    /// </summary>
    private readonly Func<Task<string?>>? closeProvider;
    /// <summary>
    /// Stored shutdown task handed to every later ShutdownAsync caller; ResolveExitSettingsAsync
    /// replaces it with a completed task holding its own result.
    /// </summary>
    private Task<ShutdownResult>? closing;
    /// <summary>
    /// Set when owner cleanup recorded errors; the lifetime receives its negation as a predicate,
    /// and ResolveExitSettingsAsync stops early when it is set.
    /// </summary>
    private bool shutdownOwnerFailed;
    /// <summary>
    /// Non-null once AttachLifetime succeeds; a second attach throws.
    /// </summary>
    private DesktopLifetime? desktopLifetime;

    public ApplicationSession Session { get; }
    public JsonProfileStore Profiles { get; }
    public JsonApplicationSettingsStore SettingsStore { get; }
    public StudioShellViewModel ViewModel { get; }
    public WpfOverlayHost Overlay { get; }
    public ProductKeyboardInput Input { get; }
    public RuntimeDiagnostics Diagnostics { get; }
    public ImmutableArray<CatalogEntry> InitialCatalog { get; }
    public StudioWindow Studio { get; }

    /// <summary>
    /// Only called from inside the dispatcher lambda in OpenCurrentAsync, so the StudioWindow below
    /// is created on the dispatcher thread.
    /// </summary>
    private StudioProductComposition(
        ApplicationSession session,
        JsonProfileStore profiles,
        JsonApplicationSettingsStore settings,
        StudioShellViewModel model,
        WpfOverlayHost overlay,
        ProductKeyboardInput input,
        ImmutableArray<CatalogEntry> catalog,
        Dispatcher dispatcher,
        Func<Task<string?>>? closeProvider
    ) {
        Session = session;
        Profiles = profiles;
        SettingsStore = settings;
        ViewModel = model;
        Overlay = overlay;
        Input = input;
        InitialCatalog = catalog;
        this.dispatcher = dispatcher;
        this.closeProvider = closeProvider;
        Studio = new StudioWindow(model);
        Diagnostics = new RuntimeDiagnostics(this);
        // The composition owns diagnostic composition. StudioView must be able to request a
        // report after startup, even though StudioShellViewModel is itself a core-testable model
        // and must not know the desktop window/adapter implementation.
        model.RuntimeDiagnostics = Diagnostics;
    }

    /// <summary>
    /// Forwards every argument unchanged to OpenCurrentAsync, with enableSettings7 fixed at false.
    /// </summary>
    public static Task<StudioProductComposition> OpenAsync(
        string profileRoot,
        string settingsRoot,
        Dispatcher dispatcher,
        Func<JsonProfileStore, IAudioService> createAudio,
        IPttOutput? ptt = null,
        IProfileCoverCodec? coverCodec = null,
        IAudioRecordingService? recording = null,
        IMicrophoneConfiguration? microphones = null,
        Func<IReadOnlyList<LocalRenderEndpoint>>? outputDevices = null,
        Func<Task<string?>>? closeProvider = null,
        bool discoverImportCandidates = true,
        bool physicalKeyboard = false,
        IOverlayMonitors? monitors = null,
        CancellationToken cancellation = default,
        JsonProfileStore? profileStore = null,
        bool enableSettings4 = false,
        bool authorizeSettings3Migration = false,
        bool enableSettings5 = false,
        bool enableSettings6 = false
    ) => OpenCurrentAsync(profileRoot, settingsRoot, dispatcher, createAudio, ptt, coverCodec,
        recording, microphones, outputDevices, closeProvider, discoverImportCandidates,
        physicalKeyboard, monitors, cancellation, profileStore, enableSettings4,
        authorizeSettings3Migration, enableSettings5, enableSettings6, false);

    public static async Task<StudioProductComposition> OpenCurrentAsync(
        string profileRoot,
        string settingsRoot,
        Dispatcher dispatcher,
        Func<JsonProfileStore, IAudioService> createAudio,
        IPttOutput? ptt = null,
        IProfileCoverCodec? coverCodec = null,
        IAudioRecordingService? recording = null,
        IMicrophoneConfiguration? microphones = null,
        Func<IReadOnlyList<LocalRenderEndpoint>>? outputDevices = null,
        Func<Task<string?>>? closeProvider = null,
        bool discoverImportCandidates = true,
        bool physicalKeyboard = false,
        IOverlayMonitors? monitors = null,
        CancellationToken cancellation = default,
        JsonProfileStore? profileStore = null,
        bool enableSettings4 = false,
        bool authorizeSettings3Migration = false,
        bool enableSettings5 = false,
        bool enableSettings6 = false,
        bool enableSettings7 = false
    ) {
        // A relative root such as a bare folder name throws here, before any store or session is
        // created.
        if (!Path.IsPathFullyQualified(profileRoot) || !Path.IsPathFullyQualified(settingsRoot)) {
            throw new ArgumentException("Explicit absolute Profile and installation-local Settings roots are required.");
        }
        // Any caller-supplied product store must own the exact declared Profile root.
        JsonProfileStore profiles = profileStore ?? new JsonProfileStore(profileRoot, coverCodec!,
            enableProfile7Application: true, enableProfile8Application: true);
        // Both sides are normalized to a full path with no trailing separator and compared without
        // regard to case, so a root given with a trailing separator or in different letter case
        // still matches.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(profileRoot)),
            profiles.RootDirectory, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("The supplied Persistence instance must own the exact declared Profile root.", nameof(profileStore));
        }
        var settings = new JsonApplicationSettingsStore(settingsRoot,
            enableSettings4: enableSettings4, enableSettings5: enableSettings5,
            enableSettings6: enableSettings6, enableSettings7: enableSettings7);
        // Migration runs before the session opens; any outcome other than Committed stops startup
        // and reports the store's detail text.
        if (authorizeSettings3Migration) {
            DocumentWrite migration = await settings.MigrateSettings3To4Async(cancellation).ConfigureAwait(false);
            if (migration.Outcome != CommitOutcome.Committed) {
                throw new InvalidOperationException("Settings4 migration was not confirmed: " + migration.Detail);
            }
        }

        // createAudio receives the chosen profile store, and the same stores are passed to the
        // session through their Profile8 and Settings3 interfaces.
        SessionOpenResult opened = await ApplicationSession.OpenProfile8Async(createAudio(profiles),
            (IProfile8ApplicationStore)profiles, (ISettings3Store)settings, ptt, cancellation,
            recording, discoverImportCandidates).ConfigureAwait(false);
        ApplicationSession? session = opened.Session;
        // This throws before the try block, so the cleanup path below does not run for a session
        // that never opened.
        if (session is null) {
            throw new InvalidOperationException(opened.Error ?? "Native Profile8 initialization failed.");
        }
        // Inventory recovery starts without being awaited and its task is discarded, so its result
        // or failure never reaches startup.
        _ = profiles.RecoverStartupInventoryAsync();
        // These start as null so the catch block can tell which pieces were created before the
        // failure; the dispatcher lambda assigns them.
        StudioShellViewModel? model = null;
        WpfOverlayHost? overlay = null;
        ProductKeyboardInput? input = null;
        try {
            // The Studio model, keyboard input and overlay are built on the WPF dispatcher.
            return await dispatcher.InvokeAsync(async () => {
                // ptt is passed on only when it is a WindowsPttOutput; any other IPttOutput, or
                // none, gives null here.
                input = new ProductKeyboardInput(session, dispatcher, physicalKeyboard, ptt as WindowsPttOutput);
                model = new StudioShellViewModel(session, dispatcher,
                    opened.Profiles, coverCodec is null ? null : new StudioCoverLoader(profiles, coverCodec),
                    input.SetCaptureScopeAsync, microphones, recording, outputDevices);
                model.ConfigureCommunityOrigins(profiles.RootDirectory);
                // Input is bound to the model's keyboard before the model starts, and its event
                // handlers are attached only after StartAsync completes.
                input.Bind(model.Keyboard);
                await model.StartAsync();
                input.Faulted += model.ReportInputFault;
                input.DeliveryFailed += model.ReportInputDeliveryFailure;
                input.Recovered += model.ClearInputFault;
                input.AutomaticRecoveryAttempted += model.ReportAutomaticInputRecovery;
                Action<ImmutableArray<PttForcedRelease>> forcedReleaseReport = released => model.ReportStrandedPttRelease(released);
                input.StrandedPttReleased += forcedReleaseReport;
                input.RetirementNote += model.ReportInputRetirementNote;
                // The model gets the restart action and a live check of whether input can restart,
                // so it can offer recovery without holding input itself.
                model.ConfigureInputRecovery(input.RestartAsync, () => input.Restartable);
                overlay = new WpfOverlayHost(session, dispatcher, monitors, StudioBindingLabel.Format);
                overlay.Start();
                // Gameplay delivery is initialized only after both the Studio model and the
                // overlay are live.
                model.Keyboard.SettleGameplayHost = overlay.SettleGameplayAsync;
                await model.Keyboard.InitializeGameplayDeliveryAsync();
                // Input starts last, after gameplay delivery is initialized.
                await input.StartAsync();
                return new StudioProductComposition(session, profiles, settings, model,
                    overlay, input,
                    opened.Profiles, dispatcher, closeProvider);
            }).Task.Unwrap().ConfigureAwait(false);
        }
        catch (Exception cause) when (cause is not OutOfMemoryException) {
            // The original failure comes first, followed by any cleanup errors, in the order they
            // occurred.
            var errors = new List<Exception> { cause };
            // Composition failed, so no StudioProductComposition owner exists to expose its
            // normal idempotent DisposeAsync. Clean every resource created so far directly.
            async Task Cleanup(Func<Task> action) {
                try { await action().ConfigureAwait(false); }
                catch (Exception error) when (error is not OutOfMemoryException) { errors.Add(error); }
            }
            // Every cleanup step is attempted, even after an earlier one failed.
            await Cleanup(async () => { var result = await session.ShutdownAsync(); if (!result.Saved) errors.Add(new InvalidOperationException("Initialization cleanup: " + string.Join(';', result.OperationErrors))); });
            if (input is not null) { await Cleanup(() => input.DisposeAsync().AsTask()); }
            if (overlay is not null) { await Cleanup(() => overlay.DisposeAsync().AsTask()); }
            // Model disposal is sent to the dispatcher and unwrapped so that failures from the
            // inner task are caught as well.
            if (model is not null) { await Cleanup(() => dispatcher.InvokeAsync(() => model.DisposeAsync().AsTask()).Task.Unwrap()); }
            if (closeProvider is not null) { await Cleanup(async () => { var error = await closeProvider(); if (error is not null) errors.Add(new InvalidOperationException(error)); }); }
            // Always thrown, even when every cleanup step succeeded, so a failed startup never
            // returns a partial owner.
            throw new AggregateException("Product initialization failed; all acquired cleanup was attempted.", errors);
        }
    }

    public DesktopLifetime AttachLifetime(ITrayIconAdapter tray, Action shutdownApplication) {
        // Must be called on the dispatcher thread; VerifyAccess throws otherwise.
        dispatcher.VerifyAccess();
        if (desktopLifetime is not null) {
            throw new InvalidOperationException("Studio lifetime already attached.");
        }
        // The lifetime receives ShutdownAsync for normal exit, ResolveExitSettingsAsync for
        // settings conflicts, and a predicate that turns false once owner cleanup fails.
        return desktopLifetime = new DesktopLifetime(Studio, Session, tray, ShutdownAsync,
            shutdownApplication, ResolveExitSettingsAsync, () => !shutdownOwnerFailed);
    }

    /// <summary>Restores the Profile8 startup state and applies the resulting interaction state.</summary>
    public async Task<(RestorationEvaluation Runs, ApplicationCommandResult? ColdStart,
        ApplicationCommandResult? DefaultLaunch)> RestoreStartupAsync(CancellationToken cancellation = default) {
        var restored = await Session.RestoreProfile8StartupAsync(cancellation).ConfigureAwait(false);
        // Interaction state is applied only when reactivation reports Success; the restored tuple
        // is returned unchanged in every case.
        if (restored.reactivation?.Disposition == ApplicationCommandDisposition.Success) {
            // Interaction state is applied on the dispatcher.
            await dispatcher.InvokeAsync(ApplyPostStartupState).Task.Unwrap().ConfigureAwait(false);
        }
        return restored;
    }

    private Task ApplyPostStartupState() {
        // Interaction state true with a workspace capability enters workspace editing; false with
        // an active profile returns to gameplay; any other combination, including true with no
        // workspace, does nothing.
        return (Session.View.InteractionState, Session.Workspace?.Capability) switch {
            (true, { } workspace) => ViewModel.Keyboard.EnterWorkspaceEditing(workspace),
            (false, _) when Session.View.ActiveProfile is not null => ViewModel.Keyboard.ReturnToGameplay(),
            _ => Task.CompletedTask,
        };
    }

    public Task<ShutdownResult> ShutdownAsync() {
        // Calls from another thread re-enter on the dispatcher, so the ??= below is never raced
        // and every caller gets the same task.
        if (!dispatcher.CheckAccess()) {
            return dispatcher.InvokeAsync(ShutdownAsync).Task.Unwrap();
        }
        return closing ??= CloseCoreAsync();
    }

    private async Task<ShutdownResult> CloseCoreAsync() {
        // The session is frozen and diagnostics disposed before any input or session teardown
        // starts.
        Session.FreezeOperatingStateForExit();
        Diagnostics.Dispose();
        // Collects owner-side cleanup failures; they are merged into the session's operation
        // errors at the end and force Saved to false.
        var errors = ImmutableArray.CreateBuilder<string>();
        async Task Cleanup(Func<Task> action, string name) {
            try { await action(); }
            catch (Exception cause) when (cause is not OutOfMemoryException) { errors.Add(name + ": " + cause); }
        }
        // Close the admission door before the product callback source/provider are retired.
        Input.BeginExit();
        try {
            // The keyboard returns to editing before input is retired; a failure in either is
            // recorded and shutdown continues.
            await ViewModel.Keyboard.EnterEditing();
            await ViewModel.RetireInputAsync();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException) {
            errors.Add("Input admission retirement: " + cause);
        }
        ShutdownResult result;
        try {
            // An exception from session shutdown becomes an unsaved result carrying one error
            // message, so the later steps still run.
            result = await Session.ShutdownAsync();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException) {
            result = new ShutdownResult(false, [], [ "Application shutdown: " + cause ]);
        }
        ImmutableArray<PttForcedRelease> pttRelease = [];
        // PTT is released after the session shuts down; the release list is logged only when it is
        // non-empty.
        await Cleanup(async () => pttRelease = await Input.ReleasePttForExitAsync(),
            "PTT exit release");
        if (!pttRelease.IsEmpty) {
            new ProductStartupLog().Write("ExitPttRelease", pttRelease);
            // Once every stranded PTT was released, its retirement error no longer blocks a clean exit.
            if (pttRelease.All(release => release.Released) && result.PttRetirementError is { } pttError) {
                // For example, two operation errors, one being the PTT error, with every release
                // succeeding, leave one error and Saved false; with no errors left and every
                // document Clean or Deleted, Saved becomes true.
                ImmutableArray<string> remaining = result.OperationErrors.Remove(pttError);
                result = result with { OperationErrors = remaining, PttRetirementError = null,
                    Saved = remaining.IsEmpty && result.Documents.All(document => document.State is SaveState.Clean or SaveState.Deleted) };
            }
        }
        // Handlers are detached after input disposal, whether or not disposal succeeded.
        await Cleanup(() => Input.DisposeAsync().AsTask(), "Input owner");
        Input.Faulted -= ViewModel.ReportInputFault;
        Input.DeliveryFailed -= ViewModel.ReportInputDeliveryFailure;
        Input.Recovered -= ViewModel.ClearInputFault;
        Input.AutomaticRecoveryAttempted -= ViewModel.ReportAutomaticInputRecovery;
        Input.RetirementNote -= ViewModel.ReportInputRetirementNote;
        await Cleanup(() => Overlay.DisposeAsync().AsTask(), "Overlay host");
        await Cleanup(() => ViewModel.Microphones.DisposeAsync().AsTask(), "Engine command consumer");
        // Stays false when there is no provider, when it returned error text, or when it threw.
        bool providerClean = false;
        if (closeProvider is not null) {
            await Cleanup(async () => {
                string? error = await closeProvider();
                if (error is not null) { errors.Add(error); } else { providerClean = true; }
            }, "Engine provider");
        }
        // Output retirement is rechecked once only when the provider closed cleanly.
        if (!result.Saved && providerClean && !result.OutputRetirementErrors.IsEmpty) {
            try {
                // Retirement is rechecked and the shutdown re-evaluated, and both are logged; if
                // this throws, the error is recorded and the earlier result is kept.
                var recheck = await Session.RecheckRetirementAsync();
                var rechecked = Session.ReevaluateShutdown(result);
                new ProductStartupLog().Write("ExitRetirementRecheck", new {
                    Recheck = recheck, Original = result.OutputRetirementErrors,
                    Current = rechecked.OutputRetirementErrors, Rechecked = rechecked.Saved });
                result = rechecked;
            }
            catch (Exception cause) when (cause is not OutOfMemoryException) {
                errors.Add("Exit retirement recheck: " + cause);
            }
        }
        // The view model is disposed only after a fully clean exit; otherwise it stays alive, and
        // ResolveExitSettingsAsync may dispose it later.
        if (result.Saved && errors.Count == 0) {
            await Cleanup(() => ViewModel.DisposeAsync().AsTask(), "Studio model");
        }
        shutdownOwnerFailed = errors.Count != 0;
        // Saved is true only when the session saved and no owner step failed; owner errors are
        // appended after the session's own errors.
        return result with { Saved = result.Saved && errors.Count == 0, OperationErrors = result.OperationErrors.AddRange(errors) };
    }

    private async Task<ShutdownResult> ResolveExitSettingsAsync(
        ExitSettingsConflict conflict, SettingsConflictChoice choice) {
        // Runs the stored shutdown first; when owner cleanup failed, or the conflict resolution
        // did not save, the first result is returned and the model is left undisposed.
        dispatcher.VerifyAccess();
        ShutdownResult first = await ShutdownAsync();
        if (shutdownOwnerFailed) return first;
        ShutdownResult second = await Session.ResolveExitSettingsConflictAsync(conflict, choice);
        if (!second.Saved) return first;
        // Run the remainder of owner disposal once; later callers observe the stored result.
        try { await ViewModel.DisposeAsync(); }
        catch (Exception cause) when (cause is not OutOfMemoryException) {
            shutdownOwnerFailed = true; second = second with { Saved = false,
                OperationErrors = second.OperationErrors.Add("Studio model: " + cause) };
        }
        // Later ShutdownAsync and DisposeAsync calls now see the resolved result instead of the
        // earlier one.
        closing = Task.FromResult(second);
        return second;
    }

    public async ValueTask DisposeAsync() {
        // Shares the stored shutdown task, and throws with all operation errors joined whenever
        // the result is not saved.
        ShutdownResult result = await ShutdownAsync();
        if (!result.Saved) {
            throw new InvalidOperationException("Product shutdown requires recovery: " +
                string.Join("; ", result.OperationErrors));
        }
    }
}
