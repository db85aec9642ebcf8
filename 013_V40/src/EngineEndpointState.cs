/*
 * Declares two immutable records: one groups five text descriptors for a review, and one captures
 * an endpoint's state as positional values plus init-only properties that callers set in object
 * initializers.
 */
namespace V40;

public sealed record EngineReviewDescription(
    EngineTextDescriptor Change,
    EngineTextDescriptor Preservation,
    EngineTextDescriptor Activation,
    EngineTextDescriptor Restoration,
    EngineTextDescriptor RecoveryConsequence);

public record EngineEndpointState(
    string Endpoint,
    long Revision,
    bool Integrated,
    bool Use,
    string Availability,
    bool Visible,
    string Contract,
    string Run,
    string Generation,
    long Applicability,
    string Recovery,
    bool StructuralReady,
    bool TransportReady,
    ValidationState FormalValidation,
    string Diagnostic,
    bool Current,
    string Resources,
    string Ownership)
{
    /// <summary>
    /// The constructor does not set this. With the null! default, callers must assign it, like the
    /// other null! properties, in an initializer, or it stays null despite its non-nullable type.
    /// </summary>
    public EngineDevicePresentation Presentation { get; init; } = null!;
    /// <summary>
    /// When serialized with System.Text.Json, this property is left out of the output while it is
    /// null.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnedApoClass { get; init; }
    public bool ForeignProcessing { get; init; }
    public string IntegrationStatus { get; init; } = "";
    public EngineActionAvailability Actions { get; init; } = null!;
    public EngineDiagnosticPresentation DiagnosticDetails { get; init; } = null!;
    public EngineRecoveryState RecoveryDetails { get; init; } = null!;
    /// <summary>
    /// Defaults to true, so an initializer must set it to false to mark an endpoint as not needing
    /// management.
    /// </summary>
    public bool RequiresManagement { get; init; } = true;
}
