/*
 * Wraps core microphone endpoint snapshots in bindable rows and small records for a studio view.
 * Each StudioEndpointRow derives every label and detail string from its current State. Update
 * swaps in a new snapshot and raises one change with no property name, so bound views re-read all
 * derived values at once. Changing Selected notifies the row and then runs the callback passed to
 * the constructor. The records pair issue observations, sample results and issue resolutions with
 * revision and tick values.
 */
using System;
using System.ComponentModel;

namespace NorreVio.Desktop.Studio;

public sealed class StudioEndpointRow : INotifyPropertyChanged
{
   /// <summary>
   /// Callback passed in at construction; it runs after each real change of Selected.
   /// </summary>
   private readonly Action onChanged;
   private bool selected;
   public StudioEndpointRow(NorreVio.Core.Contracts.MicrophoneEndpoint state, Action changed)
   { onChanged = changed; State = state; }
   public NorreVio.Core.Contracts.MicrophoneEndpoint State { get; private set; }
   public string Endpoint => State.Endpoint;
   public string Name => State.Name;
   /// <summary>
   /// Assigning the same value returns early, so neither the notification nor the callback fires.
   /// </summary>
   public bool Selected { get => selected; set { if (selected == value) return; selected = value; Notify(); onChanged(); } }
   /// <summary>
   /// Setting Pending raises no notification, so CanSetUse and Status change in bound views only on
   /// the next Notify.
   /// </summary>
   public bool Pending { get; internal set; }
   public bool Use => State.Use;
   public string Availability => State.Availability;
   public string UseLabel => State.Use ? "On" : "Off";
   public string CurrentnessLabel => State.Current ? "Current" : "Last known · unverified";
   /// <summary>
   /// Checks run in order, so an unverified snapshot always reads as unverified even when
   /// integrated. For example, a current, integrated endpoint with StructuralReady true and
   /// TransportReady false reads "Connection not confirmed".
   /// </summary>
   public string ConnectionLabel
      => !State.Current ? "Connection unverified · last known"
      : State.Recovery != "None" ? "Setup incomplete"
      : State.ForeignProcessing ? "Other audio processing"
      : State.Integrated ? (State.StructuralReady && State.TransportReady ? "Connection ready"
      : State.StructuralReady ? "Connection not confirmed"
      : "Setup needs attention")
      : "Not set up";
   /// <summary>
   /// Follows the same order as ConnectionLabel, but the foreign-processing case splits on whether
   /// Integrate or Recover is allowed.
   /// </summary>
   public string ConnectionDetail
      => !State.Current ? "This microphone has not been checked recently. Use Check again."
      : State.Recovery != "None" ? "Previous microphone setup did not finish. Select this microphone and use Integrate to review the available setup choices."
      : State.ForeignProcessing && !State.Integrate.Allowed && !State.Recover.Allowed ? "Another audio processor is configured here. Setup is unavailable; refresh status and review any issues."
      : State.ForeignProcessing ? "Another audio processor is configured here. Review the consequences before replacing it."
      : State.Integrated ? (State.StructuralReady && State.TransportReady ? "The microphone connection is ready. Use Try Sample to check playback in your application."
      : State.StructuralReady ? "The microphone connection is not confirmed. Check that it is connected and selected in the application where you use it, then use Check again."
      : "NorreVio setup needs attention. Check the microphone and review its available setup actions.")
      : State.Integrate.Allowed || State.Recover.Allowed ? "Select this microphone and use Integrate to review the available setup."
      : "Setup is unavailable. Refresh status and review any issues.";
   /// <summary>
   /// Stays false while an operation is pending, even when the engine allows SetUse.
   /// </summary>
   public bool CanSetUse => !Pending && State.SetUse.Allowed;
   public string Integration => (State.Current ? "" : "Last known · ") + (State.Integrated ? "Integrated" : "Not integrated");
   /// <summary>
   /// The structural part reads ready only when the snapshot is both current and structurally
   /// ready.
   /// </summary>
   public string Status => (State.Current ? "Current" : "Cached — not currently verified") + " · " + State.Availability + " · Use " + (State.Use ? "ON" : "OFF") + " · " + State.Ownership + (State.Current && State.StructuralReady ? " · Structural ready" : " · Structural unavailable / unverified") + " · " + ConnectionLabel + (Pending ? " · Operation pending" : "");
   public string AccessibleName => Name + ", " + Integration + ", " + ConnectionLabel;
   public event PropertyChangedEventHandler? PropertyChanged;
    internal void Update(NorreVio.Core.Contracts.MicrophoneEndpoint value) { State = value; Notify(); }
    /// <summary>
    /// A null property name tells listeners that all properties changed.
    /// </summary>
    internal void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
public sealed record StudioEndpointIssue(string Endpoint, long Revision, string Run, string Generation, string Summary)
{
   public long LostOwnerRevision { get; init; }
   public string? LostOwnerRun { get; init; }
   public string? LostOwnerGeneration { get; init; }
   /// <summary>
   /// Defaults to true, so an issue created without setting it shows Summary unchanged.
   /// </summary>
   public bool Current { get; init; } = true;
   /// <summary>
   /// A non-current issue whose Summary is "Missing" displays "Last known · unverified: Missing".
   /// </summary>
   public string DisplaySummary => Current ? Summary : "Last known · unverified: " + Summary;
}
public sealed record StudioSampleResult(Guid Id, long InvokedTick, long EngineDispatchTick, NorreVio.Core.Contracts.MicrophoneSampleResult Engine, string? EngineError, NorreVio.Core.Contracts.SampleListeningResult Local);
public sealed record StudioEndpointIssueResolution(StudioEndpointIssue Observation, long ResolvedRevision, NorreVio.Core.Contracts.MicrophoneStructuralResult Remove, string Reason);
