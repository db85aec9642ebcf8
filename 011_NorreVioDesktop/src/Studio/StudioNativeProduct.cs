/*
 * Builds the native-backed Studio product. It first tries to open the optional Engine session;
 * when that fails, the reason is kept as text and the product starts without the Engine. It then
 * wires push-to-talk, WASAPI monitoring and recording, and an admitted-handle registry into
 * StudioProductComposition.OpenCurrentAsync. On the dispatcher, it binds the title and installs an
 * Engine status reporter, which re-runs on every Engine change and when Ready completes. The
 * engineClosedClean flag links the Engine close callback to the retirement probe. If a later step
 * fails, the product, the push-to-talk output and the Engine are released in that order, and every
 * failure is rethrown together.
 */
using System.ComponentModel;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Input;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.MicrophoneIntegration;
using NorreVio.Persistence;
using System.Windows;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

public static class StudioNativeProduct
{
    /// <summary>
    /// Builds the retirement probe handed to the audio service. Once closedClean reports a clean
    /// native close, it answers true without touching the Engine. Until then it defers to
    /// EngineRetirementProbe.Confirm, using the operation's playback diagnostic and the registry
    /// lookup, and passes its bool? result through unchanged.
    /// </summary>
    private static Func<IAdmittedPcmOperation, bool?> EngineRetirement(
        AdmittedHandleRegistry registry,
        Func<bool> closedClean) => operation =>
    {
        // A clean native close is authoritative; until it is confirmed, ask
        // the live engine.
        if (!closedClean())
            return EngineRetirementProbe.Confirm(
                operation, EnginePlaybackOutput.GetDiagnostic, registry.Find);
        return true;
    };

    public static async Task<StudioProductComposition> OpenAsync(
        string profileRoot,
        string settingsRoot,
        string? engineConfiguration,
        Dispatcher dispatcher,
        IProfileCoverCodec coverCodec,
        CancellationToken cancellation = default,
        bool authorizeSettings3Migration = false,
        PlaybackTraceCapture? playbackTrace = null,
        string? audioCacheRoot = null)
    {
        // An unusable audio evidence cache only loses restore/evidence, never
        // startup.
        AudioEvidenceStore? evidence = null;
        // Only an ArgumentException from the store is absorbed and logged, leaving evidence null;
        // any other exception ends startup here.
        try
        {
            evidence = new(audioCacheRoot ?? AudioEvidenceStore.DefaultRoot);
        }
        catch (ArgumentException exception)
        {
            new ProductStartupLog().Write("AudioCacheUnavailable", exception.Message);
        }
        // Unlike the audio evidence cache above, coverCodec has no default.
        ArgumentNullException.ThrowIfNull(coverCodec);

        IProductEngineSession? engine = null;
        string? engineFailure = null;
        // OperationCanceledException is excluded from the catch below, so cancellation while
        // opening the Engine propagates directly; nothing has been acquired yet apart from the
        // evidence store.
        try
        {
            // A missing configuration is raised as an exception so that it follows the same path
            // as a real open failure and ends up in engineFailure.
            if (engineConfiguration is null)
                throw new InvalidOperationException("No Engine installation configuration is supplied.");
            engine = await NativeDesktopFactory.OpenAsync(engineConfiguration, cancellation);
            // The trace is attached only when the output and configuration are the concrete Engine
            // types; other implementations are left untouched.
            if (engine.Output is EnginePlaybackOutput playbackOutput)
                playbackOutput.PlaybackTrace = playbackTrace;
            // The recording microphone path shares the explicit opt-in trace.
            if (engine.Configuration is EngineMicrophoneConfiguration micConfiguration)
                micConfiguration.PlaybackTrace = playbackTrace;
        }
        // The Engine is an optional dependency: every failure leaves a usable
        // product whose Settings surface the reason, instead of crashing
        // startup.
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // Stores the full exception text. It later serves as the reason inside
            // UnavailableNativeOutput and as the status shown when there is no Engine.
            engineFailure =
                $"Engine unavailable: {exception} Correct the reported installation prerequisite "
                + "and restart NorreVio. Authoring, Preview and recording remain independent.";
        }

        WindowsPttOutput? ptt = null;

        // Declared ahead of the try so a failed cleanup attempt can still
        // detach it before disposing the dependent engine session.
        Action? engineChanged = null;
        StudioProductComposition? product = null;
        try
        {
            // Push-to-talk is acquired inside the try block, so the catch below disposes it if any
            // later step fails.
            ptt = WindowsPttOutput.CreateForExplicitWindowsInput();
            WasapiAudioMonitor monitor = new(50);
            WasapiAudioRecordingService recording = new();
            AdmittedHandleRegistry registry = new(engine?.Output ?? new UnavailableNativeOutput(engineFailure));
            // This flag is shared by the retirement probe and the close callback. It is accessed
            // through Volatile so that the probe sees the callback's write.
            bool engineClosedClean = false;
            IAdmittedPcmOutput output = registry;
            product = await StudioProductComposition.OpenCurrentAsync(
                profileRoot,
                settingsRoot,
                dispatcher,
                profiles => new AudioService(
                    new WaveAssetDecoder(profileRoot, profiles),
                    output)
                {
                    PreviewRenderer = monitor,
                    PlaybackTrace = playbackTrace,
                    Evidence = evidence!,
                    CompressManagedAudio = true,
                    // Close caps on native clean confirmation, never on an
                    // inference from cancellation alone.
                    RetirementProbe = EngineRetirement(registry, () => Volatile.Read(ref engineClosedClean)),
                    ConsumptionProbe = operation =>
                        EngineRetirementProbe.UnconfirmedNeverRead(EnginePlaybackOutput.GetDiagnostic(operation)),
                    ListenerAbsenceProbe = (operation, stopped) =>
                        EngineRetirementProbe.ListenerAbsence(
                            EnginePlaybackOutput.GetDiagnostic(operation), stopped),
                },
                ptt,
                coverCodec,
                recording,
                engine?.Configuration,
                WasapiAudioMonitor.EnumerateOutputs,
                async () =>
                {
                    // The close callback returns null on success or when there is no Engine, and
                    // an error string when the close is unclean. It detaches the status handler
                    // first so that no status updates are queued during or after the close.
                    if (engine is null)
                        return null;
                    if (engineChanged is not null)
                        engine.Changed -= engineChanged;
                    ProductEngineCloseResult result = await engine.CloseAsync();
                    // The flag is set only for a clean result. From then on, EngineRetirement
                    // answers true without querying the Engine.
                    if (result.Clean)
                        Volatile.Write(ref engineClosedClean, true);
                    return result.Clean
                        ? null
                        : "Engine provider retirement is unconfirmed: " + result;
                },
                true,
                true,
                null,
                cancellation,
                null,
                true,
                authorizeSettings3Migration,
                true,
                true,
                true);
            // The trace is set on the session after composition because the session exists only
            // once OpenCurrentAsync returns.
            product.Session.PlaybackTrace = playbackTrace;
            // The call is awaited, so an exception thrown in this UI setup reaches the cleanup
            // catch below.
            await dispatcher.InvokeAsync(() =>
            {
                // The closure captures this variable, so it survives across every call to
                // applyEngineStatus. It keeps a repeated status refresh from logging the same base
                // exception more than once.
                Exception? engineFailureReported = null;
                Loc.Bind(product.Studio, Window.TitleProperty, "Studio.Title.Product");
                product.ViewModel.Microphones.EnableProductReview();
                // The engine's readiness is live: report it to the Studio on
                // every change.
                Action applyEngineStatus = () =>
                {
                    // When there is no Engine, the failure is the startup text. Otherwise it comes
                    // from Ready: for example, a faulted Ready yields "Engine initialization
                    // failed: " followed by the base message, while a Ready that completed
                    // successfully yields null and clears the reported failure.
                    string? failure = engineFailure;
                    if (engine is not null)
                        failure = engine.Ready switch
                        {
                            { IsFaulted: true } faulted =>
                                "Engine initialization failed: " + faulted.Exception?.GetBaseException().Message,
                            { IsCanceled: true } => "Engine initialization was cancelled.",
                            { IsCompleted: false } => "Engine initialization is pending; endpoint publications may still be incomplete.",
                            _ => null,
                        };
                    // This value is non-null only when Ready faulted, so logging and the error-5
                    // hint apply only in that case.
                    AggregateException? readyFailure = engine?.Ready.Exception;
                    if (readyFailure is not null)
                    {
                        Exception reported = readyFailure.GetBaseException();
                        // The base exception is compared by reference: a new failure is logged
                        // once, and later refreshes for that same failure are skipped.
                        if (!ReferenceEquals(engineFailureReported, reported))
                        {
                            engineFailureReported = reported;
                            new ProductStartupLog().Write(
                                "EngineInitializationFailure",
                                new
                                {
                                    Diagnostic = readyFailure.ToString(),
                                    HResult = reported.HResult,
                                    Win32Code = (reported as Win32Exception)?.NativeErrorCode,
                                });
                        }

                        // ERROR_ACCESS_DENIED on the pipe handle is a native
                        // transport setup failure, not a microphone privacy
                        // or elevation prompt.
                        if (reported is Win32Exception { NativeErrorCode: 5 }
                            && readyFailure.ToString().Contains("PipeHandle", StringComparison.Ordinal))
                            failure += " The native transport listener could not be created (Windows error 5). Another NorreVio instance may already own it. Check for an extra instance; this is not a request to elevate or change microphone integration.";
                    }
                    // A successful Ready passes null here; each other case passes the derived
                    // reason text.
                    product.ViewModel.Microphones.ReportConnection(failure);
                };
                // The handler may be raised off the UI thread, so it posts the refresh to the
                // dispatcher and returns without waiting. It does nothing once the dispatcher has
                // begun shutting down.
                engineChanged = () =>
                {
                    if (!dispatcher.HasShutdownStarted)
                        _ = dispatcher.InvokeAsync(applyEngineStatus);
                };
                if (engine is not null)
                {
                    engine.Changed += engineChanged;
                    // The continuation runs on any completion of Ready, whether success, fault or
                    // cancellation. This refreshes the status even if no Changed event follows.
                    _ = engine.Ready.ContinueWith(
                        _ => engineChanged(),
                        TaskScheduler.Default);
                }
                // The first refresh runs inline because this code is already on the dispatcher.
                applyEngineStatus();
            });
            return product;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Partially acquired resources have no ambient owner in this
            // factory, so cleanup is explicit and reports every failed
            // acquisition without overwriting its source.
            var cleanupFailures = new List<Exception> { exception };
            // The product is shut down before push-to-talk and the Engine, because the product
            // still uses both of them.
            if (product is not null)
            {
                try
                {
                    ShutdownResult result = await product.ShutdownAsync();
                    // A shutdown that could not save is recorded as its own failure, with all
                    // operation errors joined by "; ".
                    if (!result.Saved)
                        cleanupFailures.Add(new InvalidOperationException(string.Join("; ", result.OperationErrors)));
                }
                catch (Exception cleanupException) when (cleanupException is not OutOfMemoryException)
                {
                    cleanupFailures.Add(cleanupException);
                }
            }

            try
            {
                if (ptt is not null)
                    await ptt.DisposeAsync();
            }
            catch (Exception cleanupException) when (cleanupException is not OutOfMemoryException)
            {
                cleanupFailures.Add(cleanupException);
            }

            try
            {
                if (engine is not null)
                {
                    // The handler is detached before the close so that a late Changed event does
                    // not post a status refresh for a session being torn down.
                    if (engineChanged is not null)
                        engine.Changed -= engineChanged;
                    ProductEngineCloseResult result = await engine.CloseAsync();
                    if (!result.Clean)
                        cleanupFailures.Add(new InvalidOperationException("Engine provider retirement is unconfirmed: " + result));
                }
            }
            catch (Exception cleanupException) when (cleanupException is not OutOfMemoryException)
            {
                cleanupFailures.Add(cleanupException);
            }

            // The original exception stays first in the list, followed by each cleanup failure in
            // the order it occurred.
            throw new AggregateException(
                "Native product initialization failed; acquired provider cleanup was attempted.",
                cleanupFailures);
        }
    }
}
