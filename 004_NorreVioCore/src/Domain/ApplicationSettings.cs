/*
 * Defines immutable settings records: constructor parameters supply the core values, the rest are
 * init-only with defaults, so changes are made as copies via with expressions.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Domain;

public sealed record ApplicationSettings(
    long Revision,
    float MasterGain,
    VoiceInputMode Voice,
    ImmutableDictionary<GlobalAction, Binding> Bindings)
{
    /// <summary>
    /// Revision 0, gain 1.0, continuous voice and no bindings; init members keep their defaults,
    /// such as MonitoringEnabled true and LanguagePreference "auto".
    /// </summary>
    public static ApplicationSettings Empty { get; } = new(
        0,
        1.0f,
        VoiceInputMode.Continuous,
        ImmutableDictionary<GlobalAction, Binding>.Empty);

    public bool MonitoringEnabled { get; init; } = true;
    public LocalOutputPreference LocalOutput { get; init; } = new(LocalOutputMode.WindowsDefault);
    /// <summary>
    /// The [] gives an empty array rather than a default ImmutableArray, which would throw when
    /// enumerated.
    /// </summary>
    public ImmutableArray<EndpointIdentity> TransmissionEndpoints { get; init; } = [];
    public EndpointIdentity? RecordingInput { get; init; }
    public OverlayLocalPreferences OverlayLocal { get; init; } = OverlayLocalPreferences.Default;
    public long RestoreGeneration { get; init; }
    public RestorationIntent RestoreIntent { get; init; }
    public int SettingsSchemaRevision { get; init; } = 1;
    public bool TrayHideNoticeAttempted { get; init; }
    public Guid? LastActiveProfileId { get; init; }
    public bool KeepRunningInTray { get; init; } = true;
    public bool StartWithWindows { get; init; }
    public string LanguagePreference { get; init; } = "auto";
    public bool PreventCommandKeyDelivery { get; init; }
}

/// <summary>
/// Record equality compares Value, so two identities wrapping the same string are equal.
/// </summary>
public sealed record EndpointIdentity(string Value);

/// <summary>
/// Endpoint defaults to null, so WindowsDefault needs no endpoint.
/// </summary>
public sealed record LocalOutputPreference(
    LocalOutputMode Mode,
    EndpointIdentity? Endpoint = null);
