namespace V40;

/// <summary>Typed, redaction-safe inventory presentation of one device.</summary>
public record EngineDevicePresentation(
        string FriendlyName,
        string Description,
        string Category,
        string IconKey);
