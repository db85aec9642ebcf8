/*
 * Builds an isolated Studio composition under one absolute store root. It opens a profile session
 * over JSON profile and settings stores, using an audio service whose gameplay output always
 * fails, then creates and starts the shell view model on the dispatcher. If the view model cannot
 * be built or started, anything already built is torn down before the error is rethrown. Shutdown
 * runs only once and is shared by every caller: it retires input, shuts the session down and
 * disposes the microphones, and it disposes the view model only when everything saved.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Persistence;
namespace NorreVio.Desktop.Studio;
public sealed class StudioControlledComposition : IAsyncDisposable
{
    private readonly Dispatcher dispatcher;
    private readonly object closeGate = new();
    /// <summary>
    /// Shutdown task that is created once under closeGate, so repeated or concurrent ShutdownAsync,
    /// CloseAsync and DisposeAsync calls all await the same run.
    /// </summary>
    private Task<ShutdownResult>? close;
    private StudioControlledComposition(ApplicationSession session, JsonProfileStore profiles, JsonApplicationSettingsStore settings, StudioShellViewModel model, ImmutableArray<CatalogEntry> catalog, Dispatcher dispatcher)
    { Session = session; Profiles = profiles; SettingsStore = settings; ViewModel = model; InitialCatalog = catalog; this.dispatcher = dispatcher; }
    public ApplicationSession Session { get; }
    public JsonProfileStore Profiles { get; }
    public JsonApplicationSettingsStore SettingsStore { get; }
    public StudioShellViewModel ViewModel { get; }
    public ImmutableArray<CatalogEntry> InitialCatalog { get; }
    public static async Task<StudioControlledComposition> OpenAsync(string storeRoot, Dispatcher dispatcher, IProfileCoverCodec? coverCodec = null, CancellationToken cancellation = default, ILocalAudioRenderer? previewRenderer = null, IAudioRecordingService? recording = null, Func<bool, Task>? captureScope = null, IMicrophoneConfiguration? microphones = null, Func<IReadOnlyList<LocalRenderEndpoint>>? outputDevices = null, bool controlledMicrophones = false, bool isolatedReview = false)
    {
        if (!Path.IsPathFullyQualified(storeRoot)) throw new ArgumentException("An absolute isolated Studio root is required.", nameof(storeRoot));
        var profiles = new JsonProfileStore(Path.GetFullPath(storeRoot), coverCodec);
        var settings = new JsonApplicationSettingsStore(Path.GetFullPath(storeRoot));
        var opened = await ApplicationSession.OpenProfile8Async(new AudioService(new WaveAssetDecoder(storeRoot, profiles), new UnavailableGameplay()) { PreviewRenderer = previewRenderer }, profiles, settings, cancellation: cancellation, recording: recording).ConfigureAwait(false);
        // A null session becomes an InvalidOperationException that carries opened.Error, or a
        // generic message when that is null as well.
        var session = opened.Session ?? throw new InvalidOperationException(opened.Error ?? "Controlled Studio initialization failed.");
        StudioShellViewModel? model = null;
        try
        {
            // The view model is built on the dispatcher thread, and a cover loader is passed only
            // when a codec was supplied.
            model = await dispatcher.InvokeAsync(() => new StudioShellViewModel(session, dispatcher, opened.Profiles, coverCodec is null ? null : new StudioCoverLoader(profiles, coverCodec), captureScope, microphones, recording, outputDevices, controlledMicrophones, isolatedReview));
            // InvokeAsync yields an operation wrapping StartAsync's task, and Unwrap awaits the
            // start itself, so start failures reach the catch below.
            await dispatcher.InvokeAsync(model.StartAsync).Task.Unwrap().ConfigureAwait(false);
            // From here on, any failure disposes an already created model on the dispatcher, then
            // shuts the session down and rethrows the original exception.
            return new(session, profiles, settings, model, opened.Profiles, dispatcher);
        }
        catch
        { if (model is not null) await dispatcher.InvokeAsync(() => model.DisposeAsync().AsTask()).Task.Unwrap().ConfigureAwait(false); await session.ShutdownAsync().ConfigureAwait(false); throw; }
    }
    public Task<ShutdownResult> ShutdownAsync() { lock (closeGate) return close ??= CloseCoreAsync(); }
    /// <summary>
    /// An unsaved result becomes an exception listing the errors of documents that are neither
    /// Clean nor Deleted, followed by the operation errors.
    /// </summary>
    public async Task CloseAsync()
    { var result = await ShutdownAsync().ConfigureAwait(false); if (!result.Saved) throw new InvalidOperationException("Application shutdown requires recovery: " + string.Join("; ", result.Documents.Where(d => d.State is not SaveState.Clean and not SaveState.Deleted).Select(d => d.Error)) + "; " + string.Join("; ", result.OperationErrors)); }
    private async Task<ShutdownResult> CloseCoreAsync()
    {
        // Each step catches every exception except OutOfMemoryException and records it instead of
        // stopping, so the later steps still run. Input is retired before the session shuts down,
        // and a failure here is merged into the result afterwards.
        string? inputFailure = null; try { await dispatcher.InvokeAsync(ViewModel.RetireInputAsync).Task.Unwrap().ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { inputFailure = "Input retirement failed or is uncertain: " + ex; }
        // If session shutdown throws, the result is unsaved, with no document durabilities and one
        // error.
        ShutdownResult result; try { result = await Session.ShutdownAsync().ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { result = new(false, ImmutableArray<Durability>.Empty, ["Application shutdown failed or is uncertain; document completion is not established: " + ex]); }
        // The input failure forces Saved to false even when the session itself reported a clean
        // save.
        if (inputFailure is not null) result = result with { Saved = false, OperationErrors = result.OperationErrors.Add(inputFailure) };
        // The microphones are disposed whatever happened earlier, and a failure here also marks
        // the result unsaved.
        try { await dispatcher.InvokeAsync(() => ViewModel.Microphones.DisposeAsync().AsTask()).Task.Unwrap().ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { result = result with { Saved = false, OperationErrors = result.OperationErrors.Add("Engine command consumer retirement failed or is uncertain: " + ex) }; }
        // After any failure the view model is left undisposed and the result is returned as it is.
        if (!result.Saved) return result;
        await dispatcher.InvokeAsync(() => ViewModel.DisposeAsync().AsTask()).Task.Unwrap().ConfigureAwait(false);
        return result;
    }
    /// <summary>
    /// Because disposal goes through CloseAsync, it throws when shutdown did not save.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync());
    /// <summary>
    /// The gameplay consumer always returns a faulted task, so every gameplay playback request
    /// fails.
    /// </summary>
    private sealed class UnavailableGameplay : IPcmConsumer { public Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation) => Task.FromException(new InvalidOperationException("Gameplay output is unavailable in the isolated Studio composition.")); }
}
