/*
 * Gathers bug report facts as section, key and string triples from the arguments, the session and
 * view model state. It covers the application, portability recovery, the profile when one is
 * given, settings, global bindings, microphone endpoints, retained microphone issues and the host
 * system. Every value goes through the local Add, which formats it the same way regardless of
 * culture. Identifiers such as profile, operation and endpoint ids appear only through the alias
 * function. Endpoint details and retained issues are each limited to their first 64 entries, and a
 * separate fact records how many endpoints were left out.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel
{
    /// <summary>
    /// Collects read-only bug report facts from existing observations. No new
    /// Engine operation is run, and identifiers are passed through the alias.
    /// </summary>
    private IEnumerable<BugReportObservation> CollectBugReportObservations(
        ApplicationView view,
        DesktopProjection? projection,
        ProfileDocument? profile,
        CompleteApplicationProfile? full,
        ProfileApplicationState? state,
        ApplicationSettings settings,
        MicrophoneEndpoint[] endpoints,
        MicrophoneMemberResult[] endpointResults,
        MicrophoneMemberResult[] retainedMicrophoneIssues,
        DpiScale dpi,
        Func<string, string> alias)
    {
        // The list is filled eagerly and returned whole, so callers get a finished snapshot rather
        // than a lazy sequence.
        var facts = new List<BugReportObservation>();
        Add("Application", "revision", view.Revision);
        Add("Application", "transitionPending", view.ProfileTransitionPending);
        Add("Application", "displayedPublicationRevision", projection?.Application.Revision);
        Add("Application", "playbackOperations", view.OwnedPlaybackOperations);
        Add("Application", "previewStage", view.Preview?.Stage);
        Add("Application", "recordingStage", view.Recording?.Stage);
        Add("Application", "lifecycleErrorPresent", view.LifecycleError is not null);
        // This key holds fixed explanatory text rather than an observed value.
        Add("Application", "historicalDiagnostics",
            "Retained observations are excluded from current issue counts.");

        var recovery = session.AutomaticPortabilityRecovery;
        Add("Portability", "investigationRunning", recovery.Running);
        Add("Portability", "retainedImportCandidates", session.ImportCandidates.Length);
        Add("Portability", "investigationDiagnosticCount", recovery.Diagnostics.Length);
        foreach (var operation in recovery.Operations)
        {
            // Each recovery operation gets its own section. The "N" format writes the Guid as 32
            // hex digits without hyphens before it is aliased.
            var section = "Portability/" + alias(operation.Entry.OperationId.ToString("N"));
            Add(section, "kind", operation.Entry.Kind);
            Add(section, "outcome", operation.Result.Outcome);
            Add(section, "observationDurability", operation.Evidence?.Outcome);
        }

        if (profile is not null)
        {
            // Only the slot part of each enumerated pair is kept. Variants are then flattened
            // across all of these slots.
            var slots = SlotOwnership.EnumerateSlots(profile)
                .Select(entry => entry.Item2).ToArray();
            var variants = slots.SelectMany(slot => slot.Variants).ToArray();
            // Health is looked up once per variant. ToDictionary requires variant ids to be
            // distinct across every slot.
            var health = variants.ToDictionary(variant => variant.Id,
                variant => session.Health(profile.Id, variant.Id));

            // Missing health, or health recorded for a different asset than the variant now has,
            // counts as Unknown. This keeps stale results from being reported as Good or Fail.
            HealthStatus Status(VariantDocument variant)
            {
                var current = health[variant.Id];
                return current is null || current.Asset != variant.Asset
                    ? HealthStatus.Unknown
                    : current.Status;
            }

            Add("Profile", "alias", "profile-" + alias(profile.Id.ToString("N")));
            Add("Profile", "format", full?.FormatVersion);
            Add("Profile", "workingRevision", profile.Revision);
            Add("Profile", "effectiveRevision", state?.Validation?.EffectiveRevision);
            Add("Profile", "durableRevision", state?.Durable?.Content.Revision);
            Add("Profile", "publication", state?.Validation?.Validation);
            Add("Profile", "save", state?.Save?.State);
            Add("Profile", "pages", profile.Pages.Length);
            Add("Profile", "pageLocalSlots", profile.Pages.Sum(page => page.Slots.Length));
            Add("Profile", "independentSlots", profile.IndependentSlots.Length);
            Add("Profile", "variants", variants.Length);
            Add("Profile", "sequentialSlots",
                slots.Count(slot => slot.Mode == SelectionMode.Sequential));
            Add("Profile", "randomSlots",
                slots.Count(slot => slot.Mode == SelectionMode.Random));
            Add("Profile", "playbackPolicy", profile.Policy);
            Add("Profile", "pitchSemitones", profile.Processing.PitchSemitones);
            Add("Profile", "playbackSpeed", profile.Processing.Speed);
            // Min and Max throw on an empty sequence. With no slots, null is passed instead, and
            // Add writes "unavailable".
            Add("Profile", "slotGainMinimum",
                slots.Length == 0 ? null : slots.Min(slot => slot.Defaults.Gain));
            Add("Profile", "slotGainMaximum",
                slots.Length == 0 ? null : slots.Max(slot => slot.Defaults.Gain));
            Add("Profile", "variantGainOverrides",
                variants.Count(variant => variant.Settings.Gain is not null));
            Add("Profile", "positionBindings", profile.PositionBindings.Count);
            Add("Profile", "nextPageBinding", BindingFact(profile.NextPageBinding));
            Add("Profile", "independentBindings", profile.IndependentSlots.Count(slot =>
                slot.DirectBinding is not null));
            Add("Profile", "sourceGood",
                variants.Count(variant => Status(variant) == HealthStatus.Good));
            Add("Profile", "sourceFailed",
                variants.Count(variant => Status(variant) == HealthStatus.Fail));
            Add("Profile", "sourceUnknown",
                variants.Count(variant => Status(variant) == HealthStatus.Unknown));
            Add("Profile", "overlayStyle", full?.Appearance.SelectedStyle);
            Add("Profile", "overlayScale", full?.Appearance.Scale);
            Add("Profile", "overlayVisibility", full?.Behavior?.Visibility);
            Add("Profile", "tacticalMouse", full?.Behavior?.TacticalMouseEnabled);
            Add("Profile", "onDemandMilliseconds", full?.Behavior?.OnDemandTimeoutMilliseconds);
            // This fact only records whether the complete profile was supplied.
            Add("Profile", "completeEnvelopeMatches", full is not null);
        }

        Add("Settings", "schema", settings.SettingsSchemaRevision);
        Add("Settings", "revision", settings.Revision);
        Add("Settings", "durability", projection?.SettingsDurability.State);
        Add("Settings", "masterGain", settings.MasterGain);
        Add("Settings", "voiceInput", settings.Voice);
        Add("Settings", "monitoringRequested", settings.MonitoringEnabled);
        Add("Settings", "monitoringStages",
            string.Join(",", view.Monitoring.Select(monitoring => monitoring.Stage).Distinct()));
        Add("Settings", "localOutputMode", settings.LocalOutput.Mode);
        Add("Settings", "recordingInputConfigured", settings.RecordingInput is not null);
        // The check runs against the recordingEndpoints field, not the endpoints argument. It is
        // true only when the configured input id appears there.
        Add("Settings", "recordingInputAvailableAtLastCheck",
            recordingEndpoints.Any(endpoint => endpoint.Id == settings.RecordingInput));
        Add("Settings", "transmissionSelectionCount", settings.TransmissionEndpoints.Length);
        Add("Settings", "restorationIntent", settings.RestoreIntent?.OperatingMode);
        Add("Settings", "restorationFormat", settings.RestoreIntent?.ProfileFormatVersion);
        Add("Settings", "topmostStrategy", settings.OverlayLocal.TopmostStrategy);
        Add("Settings", "preferredMonitorConfigured",
            settings.OverlayLocal.PreferredMonitor is not null);
        // One fact is written per GlobalAction value. An action with no binding gets the
        // dictionary default passed to BindingFact.
        foreach (var action in Enum.GetValues<GlobalAction>())
        {
            Add("Settings", "binding" + action,
                BindingFact(settings.Bindings.GetValueOrDefault(action)));
        }

        Add("Engine", "providerConnected", Microphones.Connected);
        Add("Engine", "structuralOperationPending", Microphones.StructuralPending);
        Add("Engine", "observationMeaning",
            "Integration, Use, readiness, PCM publication and external hearing are separate facts. No new Engine operation is run for this report.");
        Add("Engine", "endpointCount", endpoints.Length);
        // Only the first 64 endpoints get a section. For example, with 70 endpoints, 64 sections
        // are written and the omitted count below is 6.
        foreach (var endpoint in endpoints.Take(64))
        {
            var section = "Endpoint " + alias(endpoint.Endpoint);
            Add(section, "current", endpoint.Current);
            Add(section, "integrated", endpoint.Integrated);
            Add(section, "use", endpoint.Use);
            Add(section, "structuralReady", endpoint.StructuralReady);
            Add(section, "transportReady", endpoint.TransportReady);
            // Known receives each raw endpoint value together with a fixed list of expected names.
            Add(section, "availability", Known(endpoint.Availability,
                ["Available", "Unavailable", "Active", "Disabled", "NotPresent", "Unplugged", "Unknown"]));
            Add(section, "integrationStatus", Known(endpoint.IntegrationStatus,
                ["Integrated", "Not integrated", "Foreign conflict", "Processing unresolved",
                 "NotIntegrated", "Unknown", "Foreign", "Invalid", "Missing", "Current"]));
            Add(section, "contract", Known(endpoint.Contract,
                ["Current", "NotIntegrated", "RecoveryPending", "ForeignConflict", "Foreign",
                 "ProcessingUnresolved", "Changed", "Valid", "Invalid", "Supported", "Unsupported",
                 "Compatible", "Incompatible", "Unknown", "None", "NotApplicable", "Missing"]));
            Add(section, "recovery", Known(endpoint.Recovery,
                ["None", "Required", "Pending", "Unresolved", "Unknown", "Available", "Blocked",
                 "Recoverable"]));
            Add(section, "requiresManagement", endpoint.RequiresManagement);
            Add(section, "foreignProcessing", endpoint.ForeignProcessing);
            Add(section, "revision", endpoint.Revision);
            // The last entry in endpointResults for this endpoint is the one reported. When there
            // is none, the last-operation keys are not written.
            var last = endpointResults.LastOrDefault(
                result => result.Endpoint == endpoint.Endpoint);
            if (last is not null)
            {
                Add(section, "lastOperation", Known(last.Operation,
                    ["Integrate", "Remove", "ReAdapt", "Replace", "Unchanged", "SetUse", "Use ON",
                     "Use OFF", "Recover", "Recovery", "TrySample", "Try Sample"]));
                Add(section, "lastOutcome", Known(last.Outcome,
                    ["Succeeded", "Failed", "Rejected", "Cancelled", "Unchanged", "Uncertain",
                     "Completed", "Pending", "NotExecuted", "Deferred", "SeparateReview",
                     "NotApplicable", "NotAdmitted", "Sent", "NotCaptured", "Unavailable",
                     "NotReady", "Confirmed by adapter", "Refused / unconfirmed",
                     "COMPLETED_DIAGNOSTIC_NOT_ACQUIRED", "RECOVERY_REQUIRED",
                     "ROLLED_BACK_UNCOMMITTED", "NOT_EXECUTED_REPREPARE", "UNSUPPORTED_UNQUALIFIED",
                     "RESTORED_UNWRITTEN_CANDIDATE_DISABLE", "RECOVERED_ACTIVE_REMOVE_NO_REPLAY",
                     "RECOVERED_ENABLE_NO_REPLAY", "RECOVERED_PUBLICATION_NO_MUTATION",
                     "RESTORED_NO_REPLAY", "EXHAUSTED_CANDIDATE_SPACE", "AwaitingOperator",
                     "AwaitingAttributableRemoval", "RemovalNotUsable",
                     "StructurallyUsableQualificationPending", "StoppedAfterFailure",
                     "OPERATION_RECOVERY_REQUIRED", "SOURCE_UNCERTAINTY", "CAS_CHANGED",
                     "OperationallyProven", "OPERATIONAL_EVIDENCE_FAILED", "OPERATIONAL_NOT_READY"]));
            }
        }
        // Math.Max keeps the omitted count at 0 when there are 64 endpoints or fewer.
        Add("Engine", "omittedEndpointObservations", Math.Max(0, endpoints.Length - 64));

        var retained = 0;
        // The counter is shared across sections, so keys read retainedOperation1,
        // retainedOperation2 and so on. An issue with an empty endpoint is filed under Engine.
        foreach (var issue in retainedMicrophoneIssues.Take(64))
        {
            var section = issue.Endpoint.Length == 0
                ? "Engine"
                : "Endpoint " + alias(issue.Endpoint);
            var index = (++retained).ToString(CultureInfo.InvariantCulture);
            Add(section, "retainedOperation" + index, Known(issue.Operation,
                ["Integrate", "Remove", "ReAdapt", "Replace", "Recovery", "Use ON", "Use OFF",
                 "Try Sample", "TrySample"]));
            Add(section, "retainedOutcome" + index, Known(issue.Outcome,
                ["Failed", "Rejected", "Deferred", "Refused", "Refused / unconfirmed", "Uncertain",
                 "Unavailable", "NotReady", "NotAdmitted", "StoppedAfterFailure"]));
        }

        Add("System", "windowsVersion", Environment.OSVersion.Version.ToString());
        Add("System", "processArchitecture", RuntimeInformation.ProcessArchitecture);
        Add("System", "runtime", RuntimeInformation.FrameworkDescription);
        Add("System", "logicalProcessors", Environment.ProcessorCount);
        Add("System", "cpuFamily", CpuFamily());
        Add("System", "physicalRamCategory", ReportRamCategory());
        // In WPF, the rendering tier sits in the high word of RenderCapability.Tier. Shifting
        // right by 16 gives the tier number, 0, 1 or 2.
        Add("System", "graphicsTier", RenderCapability.Tier >> 16);
        // Primary screen size is given in device-independent units, so multiplying by the DPI
        // scale gives pixels. For example, 1536 × 1.25 gives 1920.
        Add("System", "displayPixels",
            $"{SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX:0} x {SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY:0}");
        Add("System", "dpiScale",
            dpi.DpiScaleX.ToString("0.###", CultureInfo.InvariantCulture) + " x " +
            dpi.DpiScaleY.ToString("0.###", CultureInfo.InvariantCulture));
        Add("System", "audioDriverVersion",
            "Not available in existing read-only observations; not enumerated by reporting.");
        return facts;

        // IFormattable values, which include numbers and enums, are formatted with the invariant
        // culture, so 1.5 never becomes "1,5". Booleans fall through to ToString, giving "True" or
        // "False". Null becomes "unavailable".
        void Add(string section, string key, object? value) =>
            facts.Add(new BugReportObservation(section, key, value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "unavailable"));
    }
}
