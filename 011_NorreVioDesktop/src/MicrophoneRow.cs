/*
 * Wraps a MicrophoneEndpoint snapshot as a bindable row. Update swaps in a new snapshot and
 * SetPending records in-flight structural or use changes. Each of them raises a change for every
 * property, so the derived text and enable flags recompute. Selection changes also invoke the
 * callback given at construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop;

public sealed class MicrophoneRow : INotifyPropertyChanged
{
    private Action selectionChanged;
    private bool selected;
    private bool structuralPending;
    private bool usePending;

    public MicrophoneRow(MicrophoneEndpoint state, Action selectionChanged)
    {
        this.selectionChanged = selectionChanged;
        State = state;
        Message = "";
    }

    public MicrophoneEndpoint State { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setting the same value does nothing. A real change notifies first and then calls the owner's
    /// callback, so the callback sees the new value.
    /// </summary>
    public bool Selected
    {
        get => selected;
        set
        {
            if (selected == value)
            {
                return;
            }

            selected = value;
            Notify();
            selectionChanged();
        }
    }

    public bool CanSelect => !structuralPending;
    /// <summary>
    /// A use change is offered only when no structural or use change is pending and the endpoint's
    /// SetUse allows it. While a use change is pending, UseHint shows the wait instead of the
    /// endpoint's reason.
    /// </summary>
    public bool CanSetUse => !structuralPending && !usePending && State.SetUse.Allowed;
    public string UseHint => usePending ? "Waiting for Engine" : State.SetUse.Reason;
    public string IntegrationText => State.Integrated ? "Integrated" : State.IntegrationStatus;

    public string Message { get; set; }

    /// <summary>
    /// Joins freshness, availability, recovery (dropped when empty or None) and, for integrated
    /// endpoints, readiness and contract. For example, a current, integrated, ready endpoint gives
    /// availability + " · Configured · " + contract. A non-empty Message is appended on a new line.
    /// </summary>
    public string Status
    {
        get
        {
            var freshness = State.Current ? "" : "Awaiting current observation · ";
            var recovery = State.Recovery is "" or "None" ? "" : " · Recovery: " + State.Recovery;
            var integration = State.Integrated 
                ? (State.StructuralReady ? " · Configured" : " · Not ready") + " · " + State.Contract 
                : "";
            var userMessage = Message.Length == 0 ? "" : "\n" + Message;
            return freshness + State.Availability + recovery + integration + userMessage;
        }
    }

    internal void Update(MicrophoneEndpoint value)
    {
        State = value;
        Notify();
    }

    internal void SetPending(bool structural, bool use)
    {
        structuralPending = structural;
        usePending = use;
        Notify();
    }

    /// <summary>
    /// A null property name tells bindings that every property changed, which Status, CanSetUse and
    /// the other computed values need because they all read State and the pending flags.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
