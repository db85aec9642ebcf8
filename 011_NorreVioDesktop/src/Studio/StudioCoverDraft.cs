/*
 * Stages a cover for one Profile without writing anything. InspectAsync asks the shell model for
 * the configured cover's health and, if that cover is valid, loads a side preview through the
 * loader. ChooseAsync normalizes a local image and, if that succeeds, decodes a preview and keeps
 * the image as Proposed. Both calls share one cancellation source and one generation counter. Each
 * call cancels the one before it, and a result is applied only while the draft is Current and its
 * generation is unchanged.
 */
using System.ComponentModel;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;


/// <summary>
/// Staged cover selection for one Profile intent. It inspects the configured
/// cover or normalizes a chosen local image into a preview; nothing is written
/// until the cover is applied elsewhere.
/// </summary>
public sealed class StudioCoverDraft : INotifyPropertyChanged, IDisposable
{
    private readonly StudioShellViewModel model;

    /// <summary>
    /// Token source of the inspection or choice now running. Each start replaces it, and
    /// CancelSelection cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? selection;

    /// <summary>
    /// When this is null, ChooseAsync reports an Io failure instead of throwing, and InspectAsync
    /// shows no preview.
    /// </summary>
    private readonly StudioCoverLoader? loader;

    /// <summary>
    /// Every start and every CancelSelection increments this. A continuation keeps its captured
    /// value and applies results only if the value still matches, so an older call that finishes
    /// late cannot overwrite a newer one.
    /// </summary>
    private long generation;

    private IssueCopy status = PortabilityText.C("Cover.Choose", "Choose an image or inspect the configured cover.");

    private bool disposed;

    internal StudioCoverDraft(StudioShellViewModel model, StudioProfileIntent intent, StudioCoverLoader? loader)
    {
        this.model = model;
        Intent = intent;
        this.loader = loader;
    }

    /// <summary>Navigation-bound selection and exact cover revision.</summary>
    public StudioProfileIntent Intent { get; }

    /// <summary>Last structurally accepted cover; no write until the Apply workflow.</summary>
    public NormalizedProfileCover? Proposed { get; private set; }

    /// <summary>True while an inspection or selection is in progress.</summary>
    public bool Pending { get; private set; }

    /// <summary>
    /// The setter converts the string to IssueCopy with an explicit cast. The getter returns only
    /// the canonical text.
    /// </summary>
    public string Status { get => status.Canonical; private set => status = (IssueCopy)value; }

    internal IssueCopy StatusCopy { get => status; private set => status = value; }

    public CoverObservation Health { get; private set; } = new(CoverHealth.Unknown, null, null);

    /// <summary>Structured normalization result; text remains only in Status.</summary>
    public CoverCodecResult? Normalization { get; private set; }

    /// <summary>Preview of the current selection or of the inspected configured cover.</summary>
    public System.Windows.Media.ImageSource? Preview { get; private set; }

    /// <summary>Complete-intent, complete-workspace currentness for draft use.</summary>
    public bool Current => !disposed && this.model.IsProfileIntentCurrent(Intent);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null property name tells bindings that every property may have changed, so one call
    /// refreshes them all.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>Observes the configured cover and, when it is ready, loads its preview.</summary>
    public async Task InspectAsync()
    {
        if (!Current) return;
        CancelSelection();
        // CancelSelection has already advanced the generation. The increment below advances it
        // again, and own captures the result.
        CancellationTokenSource cancel = selection = new CancellationTokenSource();
        long own = ++generation;
        // These are cleared before the first await, so the earlier preview or proposal is not
        // shown while this call is pending.
        Proposed = null; Normalization = null; Preview = null;
        Pending = true;
        StatusCopy = PortabilityText.C("Cover.Checking", "Checking current cover…");
        Notify();
        try
        {
            ProfileApplicationState state = this.model.ProfileState(Intent.Copy.Workspace.ProfileId);
            CoverObservation observed = await this.model.ObserveCoverAsync(Intent.Copy.Workspace.ProfileId, cancel.Token);
            CompleteApplicationProfile? full = state.Effective;
            // A preview is loaded only when all three hold: there is an effective profile, a
            // loader is present, and the observed health is Valid. Otherwise sideOnly is null and
            // Preview ends up null.
            StudioCoverResult? sideOnly = full is not null && this.loader is not null && observed.Health == CoverHealth.Valid
                ? await Task.Run(() => this.loader!.LoadAsync(full, cancel.Token))
                : null;
            // Suppose ChooseAsync started during the awaits. The generation then no longer equals
            // own, so this returns and leaves the newer call's state alone.
            if (!Current || own != generation) return;
            Health = observed;
            Preview = sideOnly?.Image;
            StatusCopy = observed.Health == CoverHealth.Absent
                ? PortabilityText.C("Cover.Absent", "No cover · Studio default artwork. This Profile is valid without a cover.")
                : PortabilityText.C("Cover.Observed", "Cover · " + observed.Health + "\n" + observed.Diagnostic + " " + observed.Detail + (sideOnly?.Diagnostic is null ? "" : "\n" + sideOnly.Diagnostic), PortabilityText.Health(observed.Health), observed.Diagnostic, PortabilityText.CoverDetail(CoverResultPresentation.For(observed)), sideOnly?.Diagnostic is null ? "" : WorkspaceText.Join("", "\n", sideOnly.DiagnosticDisplay ?? ""));
        }
        catch (OperationCanceledException) { if (Current && own == generation) StatusCopy = PortabilityText.C("Cover.InspectionCancelled", "Inspection cancelled."); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Exception text is written into the status only if this call is still the latest one.
            if (Current && own == generation) StatusCopy = PortabilityText.C("Cover.InspectionFailed", "Cover inspection failed: " + ex.ToString(), PortabilityText.Exception(ex));
        }
        finally { if (own == generation) { Pending = false; Notify(); } }
    }

    /// <summary>
    /// Normalizes a chosen local image into a preview for the latest intent and
    /// the latest selection. The configured cover is not changed.
    /// </summary>
    public async Task ChooseAsync(string? path)
    {
        if (!Current) return;
        CancelSelection();
        CancellationTokenSource cancel = selection = new CancellationTokenSource();
        long own = ++generation;
        Proposed = null; Preview = null; Normalization = null;
        Pending = true;
        StatusCopy = PortabilityText.C("Cover.Normalizing", "Source chosen · normalization pending");
        Notify();
        try
        {
            // With no loader, a failure result is built here. The path and token are passed to the
            // normalizer unchanged.
            CoverCodecResult result = this.loader is null
                ? new CoverCodecResult(CoverFailure.Io, null, null, null, null)
                : await Task.Run(() => this.loader.NormalizeSourceAsync(path, cancel.Token, 16_777_216));
            if (!Current || own != generation) return;
            Normalization = result;
            // An image counts as accepted only when Failure is None and the image is non-null.
            // Anything else falls through to the rejection status.
            NormalizedProfileCover? image = result.Failure == CoverFailure.None ? result.Image : null;
            if (image is not null)
            {
                // Decoding runs on the thread pool. The token only stops the task from starting if
                // cancellation has already happened.
                System.Windows.Media.ImageSource decoded = await Task.Run(() => StudioCoverLoader.Preview(image), cancel.Token);
                // The generation is checked again because another call may have started while the
                // decode ran.
                if (!Current || own != generation) return;
                Preview = decoded;
                // Proposed is set only after a preview has been decoded, so a proposal always has
                // a preview.
                Proposed = image;
                StatusCopy = PortabilityText.C("Cover.Preview", $"Normalized preview · {image.PixelWidth} × {image.PixelHeight} · {image.Length:N0} bytes\nApply cover to request publication. Preview is not a save.", image.PixelWidth, image.PixelHeight, image.Length);
                return;
            }
            string failureTemplate = "Cover.Rejected";
            // Proposed stays null, because it was cleared at the start and not set on this path.
            StatusCopy = PortabilityText.C(failureTemplate, result.Failure + ": " + result.Detail + "\nThe configured cover is unchanged.", new PresentationTextDisplay(CoverResultPresentation.Failure(result.Failure)), PortabilityText.CoverDetail(CoverResultPresentation.For(result)));
        }
        catch (OperationCanceledException) { if (Current && own == generation) StatusCopy = PortabilityText.C("Cover.Cancelled", "Cancelled before admission. The configured cover is unchanged."); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (Current && own == generation) StatusCopy = PortabilityText.C("Cover.SourceFailed", "Source read failed: " + ex.ToString(), PortabilityText.Exception(ex));
        }
        finally { if (own == generation) { Pending = false; Notify(); } }
    }

    /// <summary>
    /// Because the generation advances, the finally block of any running call skips its reset. For
    /// that reason Pending is cleared here directly. No notification is raised.
    /// </summary>
    public void CancelSelection()
    {
        generation++;
        selection?.Cancel(); selection?.Dispose(); selection = null;
        Pending = false;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        CancelSelection();
        // Current is false from now on, so any continuation still running drops its results.
        Proposed = null; Preview = null;
    }
}
