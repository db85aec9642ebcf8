namespace V40;

/// <summary>Whether an endpoint may take part in playback, why not, and the exact binding it takes part under.</summary>
internal sealed record ParticipationAdmission(bool Allowed, string? Reason, PlaybackBinding? Binding);

/// <summary>Participation rules of one capture-to-render path, decided from already-established facts only.</summary>
internal static class Participation
{
    static ParticipationAdmission Denied(string reason) => new(false, reason, null);

    /// <summary>
    /// Structural admission: an integrated, current and active endpoint of the expected generation
    /// with a readable format. A per-voice admission leaves the Use switch to the caller's intent.
    /// </summary>
    internal static ParticipationAdmission Structural(ParticipationFacts facts, bool perVoice = false)
    {
        var current = facts.Current;
        var owner = current.Owner;
        if (owner is null) return Denied("Endpoint is not integrated");
        if (owner.Run != facts.ExpectedRun || owner.Generation != facts.ExpectedGeneration)
            return Denied("Integration run or generation changed");
        if (!facts.SourceCurrent) return Denied("Current endpoint source authority is uncertain");
        if (!facts.SharedCurrent) return Denied("Current shared infrastructure authority is uncertain");
        if (facts.Recovery != "None") return Denied("Operation Recovery is pending");
        if (current.Contract.Device["state"]?.GetValue<int>() != EndpointState.Active) return Denied("Endpoint is not active");
        if (!EngineObservation.OwnerContractCurrent(current, facts.Recovery)) return Denied("Integrated contract is no longer current");
        if (!perVoice && !owner.Use) return Denied("Use is off for this endpoint");
        if (TechnicalDiscovery.Format(current.Contract) is not { } format) return Denied("Current endpoint format is absent or unsupported");
        return new(true, null, new PlaybackBinding(current.Contract.Snapshot.Endpoint, owner.Run, owner.Generation,
            Evidence.Digest(owner), Evidence.Digest(owner.Contract), Planner.SharedConsumed(owner.Shared),
            facts.Applicability, facts.Continuity, format.SampleRate, format.Channels));
    }

    /// <summary>
    /// Transport admission of one native consumer: structurally admitted, connected and bound to the
    /// exact current binding. Outside a preview (Try Sample) the endpoint's Use switch must be on.
    /// </summary>
    internal static ParticipationAdmission Transport(ParticipationFacts facts, NativeConnection? connection, bool preview = false)
    {
        var structural = Structural(facts, true);
        if (!structural.Allowed) return structural;
        if (!preview && facts.Current.Owner?.Use != true) return Denied("Use is off for this endpoint");
        if (connection is null) return Denied("No native consumer is connected");
        if (!connection.Connected) return Denied("Native consumer is not connected");
        if (connection.Binding != structural.Binding) return Denied("Native consumer is bound to another generation or contract");
        return structural;
    }
}

/// <summary>One endpoint's part in a playback run.</summary>
internal sealed class PlaybackMember(string endpoint, bool active, string? reason)
{
    internal string Endpoint { get; } = endpoint;
    internal bool Active { get; set; } = active;
    internal string? Reason { get; set; } = reason;
}

/// <summary>The members of one playback run; a member that fails stays out for the rest of the run.</summary>
internal sealed class PlaybackParticipation
{
    readonly bool preview;
    internal bool MonitoringRequested { get; }
    internal List<PlaybackMember> Members { get; }

    internal PlaybackParticipation(IEnumerable<(ParticipationFacts Facts, NativeConnection? Connection)> targets, bool monitoringRequested, bool preview)
    {
        this.preview = preview;
        MonitoringRequested = monitoringRequested;
        Members = [.. targets.Select(t =>
        {
            var admission = Participation.Transport(t.Facts, t.Connection, preview);
            return new PlaybackMember(t.Facts.Current.Contract.Snapshot.Endpoint, admission.Allowed, admission.Reason);
        })];
    }

    /// <summary>Whether the member is still admitted on the current facts and connection.</summary>
    internal bool Current(string endpoint, ParticipationFacts facts, NativeConnection? connection) =>
        Members.Any(m => m.Endpoint == endpoint && m.Active) && Participation.Transport(facts, connection, preview).Allowed;

    internal void Fail(string endpoint, string reason)
    {
        foreach (var m in Members.Where(m => m.Endpoint == endpoint && m.Active)) { m.Active = false; m.Reason = reason; }
    }
}
