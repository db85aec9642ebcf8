namespace NorreVio.Desktop.Studio;

/// <summary>Whether reports can be delivered with the loaded configuration.</summary>
internal enum ReportDeliveryConfigurationStatus
{
    /// <summary>An approved endpoint is configured and the protected storage is current.</summary>
    Ready,
    /// <summary>The legacy reporting storage has not been copied yet.</summary>
    StoragePending,
    /// <summary>Reporting is disabled, missing or its configuration could not be read.</summary>
    Unavailable
}
