/*
 * Declares immutable records for a microphone endpoint (state flags, status strings and per-action
 * permissions), for the identity of a provider binary, and for a displaced provider entry that may
 * carry such an identity.
 */
namespace NorreVio.Core.Contracts;

public sealed record MicrophoneEndpoint(
    string Endpoint,
    long Revision,
    string Name,
    bool Integrated,
    bool Use,
    string Availability,
    string IntegrationStatus,
    bool Current,
    bool StructuralReady,
    bool TransportReady,
    string Contract,
    string Recovery,
    bool RequiresManagement,
    bool Visible,
    string Ownership,
    string Run,
    string Generation,
    string IntegrationDisposition,
    MicrophonePermission Integrate,
    MicrophonePermission Remove,
    MicrophonePermission SetUse,
    string Details)
{
    /// <summary>
    /// When left unset, this holds a MicrophonePermission built from false and a message, so it is
    /// never null on a newly built record.
    /// </summary>
    public MicrophonePermission Recover { get; init; } = new(false, "No reviewed Recovery available.");

    public bool RecoveryRequiresReenable { get; init; }

    public bool RecoveryRequiresResourceRetirement { get; init; }

    public string? RecoveryOperation { get; init; }
    public bool ForeignProcessing { get; init; }
    /// <summary>
    /// Like Recover, this defaults to a non-null permission built from false and a message.
    /// </summary>
    public MicrophonePermission Forget { get; init; } = new(false, "Endpoint is not integrated.");
}

public sealed record MicrophoneProviderIdentity(
    string BinaryPath,
    string ProductName,
    string FileDescription,
    string CompanyName,
    string FileVersion);

public sealed record MicrophoneDisplacedProvider(
    string Slot,
    string Position,
    string Clsid,
    string BinarySha256)
{
    /// <summary>
    /// This is init-only and optional, and stays null unless supplied.
    /// </summary>
    public MicrophoneProviderIdentity? Identity { get; init; }
}
