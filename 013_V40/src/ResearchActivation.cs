/*
 * Decides which operation kinds an endpoint's activation may use, either from a hash-pinned
 * research scope file or from generic discovery with a current endpoint binding. The discovery
 * part reads and checks discovery data, lists the capture endpoints in scope, and binds one
 * endpoint id into WindowsInputs. Qualification is rerun before each read of the scope file, so
 * the pin is checked again every time. WindowsDiscoveryWatch forwards endpoint notifications that
 * pass its id filter.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace V40;

/// <summary>
/// Every public entry point here runs Qualification before relying on the research scope or the
/// binding.
/// </summary>
internal static class ResearchActivation
{
    /// <summary>
    /// A research scope yields its own listed operations. Generic discovery with a current binding
    /// yields every operation kind except PackageTransition. Generic discovery without a binding
    /// yields an empty list.
    /// </summary>
    internal static (string[] Operations, string? BindingBlocker) Availability(
        WindowsInputs inputs, int targetDefaultRoles, string currentBuild)
    {
        string[]? operations = null;
        try
        {
            if (inputs.ActivationResearch is not null)
            {
                // Called only for its checks; the returned token is discarded.
                Qualification(inputs);
                operations = Evidence.Read<ResearchActivationScope>(
                        inputs.ActivationResearch.Path)
                    .Operations.Select(k => k.ToString()).ToArray();
            }
            else if (inputs.GenericDiscovery)
            {
                if (inputs.CurrentEndpointBinding)
                {
                    Qualification(inputs);
                    operations = Enum.GetValues<OperationKind>()
                        .Where(k => k != OperationKind.PackageTransition)
                        .Select(k => k.ToString()).ToArray();
                }
                else
                    operations = [];
            }
            // Operations are still returned with a blocker when default capture roles are targeted
            // but defaults are not preserved.
            if (targetDefaultRoles != 0 && !PreserveDefaults(inputs))
                return (operations!,
                    "Current default capture role needs exact default-binding preservation and review");
            return (operations!, null);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or JsonException or ArgumentException or NullReferenceException)
        {
            // Only the listed exception kinds become an empty list with a blocker; any other
            // exception propagates.
            return ([], "Activation binding unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// Returns a qualification token whose form depends on the path: a current-binding digest, the
    /// planner strategy's qualification, or a research scope's status, campaign and pin.
    /// </summary>
    internal static string Qualification(WindowsInputs inputs)
    {
        BindingRefresh.InputPins(inputs);
        if (inputs.ActivationResearch is null)
        {
            if (inputs.GenericDiscovery && inputs.CurrentEndpointBinding)
            {
                _ = Core.GuidOf(inputs.QualifiedEndpoint);
                Evidence.Require(inputs.CandidateInstallation is not null,
                    "Current endpoint binding requires maintained shared infrastructure");
                // The digest covers the endpoint, the mechanism and the preserve-defaults flag, so
                // the token differs for each endpoint.
                return "CURRENT_ENDPOINT_BINDING_NOT_PRIOR_LIVE_QUALIFICATION:" +
                       Evidence.Digest(new
                       {
                           Endpoint = inputs.QualifiedEndpoint,
                           Mechanism = "IPolicyConfig.SetEndpointVisibility",
                           PreserveDefaultRoles = true
                       });
            }
            // Generic discovery without a current binding is refused here. Only non-generic inputs
            // fall through to the planner's strategy.
            Evidence.Require(!inputs.GenericDiscovery,
                "Generic resolution supplies no endpoint-local activation authorization; exact reviewed research scope required");
            return Planner.Strategy(
                inputs.QualifiedEndpoint, inputs.QualifiedBuild, false).Qualification;
        }
        var file = inputs.ActivationResearch;
        // The file hash is compared with the pin before its contents are trusted.
        Evidence.Require(Evidence.FileHash(file.Path) == file.Sha256,
            "Research activation scope pin differs");
        var scope = Evidence.Read<ResearchActivationScope>(file.Path);
        // The scope needs a campaign, the same endpoint, the fixed mechanism and status, and at
        // least one operation. It must also hold no duplicates, so [X, X] fails because 1 distinct
        // differs from 2, and only defined OperationKind values.
        Evidence.Require(scope.Campaign.Length > 0
            && scope.Endpoint == inputs.QualifiedEndpoint
            && scope.Mechanism == "IPolicyConfig.SetEndpointVisibility"
            && scope.Status == "AUTHORIZED_RESEARCH_NOT_PRIOR_LIVE_QUALIFICATION"
            && scope.Operations.Length != 0
            && scope.Operations.Distinct().Count() == scope.Operations.Length
            && scope.Operations.All(Enum.IsDefined<OperationKind>),
            "Invalid exact activation research scope");
        // The token binds the status and campaign to the exact file hash.
        return scope.Status + ":" + scope.Campaign + ":" + file.Sha256;
    }

    internal static void RequireOperation(WindowsInputs inputs, OperationKind kind)
    {
        if (inputs.ActivationResearch is null)
        {
            Qualification(inputs);
            // With a current binding only PackageTransition is refused. Generic discovery without
            // a binding has already been refused inside Qualification.
            Evidence.Require(!(inputs.GenericDiscovery && inputs.CurrentEndpointBinding
                && kind == OperationKind.PackageTransition),
                "Operation outside current endpoint binding scope");
            return;
        }
        Qualification(inputs);
        // The scope file is read again after Qualification has rechecked its hash.
        Evidence.Require(Evidence.Read<ResearchActivationScope>(
            inputs.ActivationResearch.Path).Operations.Contains(kind),
            "Operation outside activation research scope");
    }

    /// <summary>
    /// Without a research scope, defaults are preserved exactly for generic discovery with a
    /// current binding. Otherwise Qualification, which returns a non-null string on every path that
    /// returns, runs first and the scope's PreserveDefaultRoles flag decides.
    /// </summary>
    internal static bool PreserveDefaults(WindowsInputs inputs) =>
        inputs.ActivationResearch == null
            ? inputs.GenericDiscovery && inputs.CurrentEndpointBinding
            : (Qualification(inputs) is not null &&
               Evidence.Read<ResearchActivationScope>(
               inputs.ActivationResearch.Path).PreserveDefaultRoles);
}

/// <summary>
/// The two trailing pins are omitted from JSON when null.
/// </summary>
internal record WindowsDiscoveryInputs(
    string Repository, FilePin NativeProbe, FilePin NativeDll,
    SharedHistory SharedHistory, string WindowsBuild, FilePin[] Recipes,
    ResourceAuthority[] BorrowedResources, FilePin? IpcPayload = null,
    IReadOnlyDictionary<string, FilePin>? ActivationScopes = null,
    string[]? CaptureScope = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, FilePin>? NativeBaselines = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    FilePin? BindingRefresh = null);

internal static class WindowsDiscovery
{
    /// <summary>
    /// Null input throws IOException. Each capture scope id goes through Core.GuidOf, and ordinal
    /// duplicates are rejected.
    /// </summary>
    internal static void ValidateData(WindowsDiscoveryInputs input)
    {
        if (input is null) throw new IOException("Discovery data absent");
        Evidence.Require(input.Recipes is not null && input.BorrowedResources is not null
            && input.NativeProbe is not null && input.NativeDll is not null
            && input.WindowsBuild is not null
            && !string.IsNullOrEmpty(input.Repository),
            "Incomplete generic discovery infrastructure");
        if (input.CaptureScope is not null)
        {
            foreach (string exact in input.CaptureScope) _ = Core.GuidOf(exact);
            Evidence.Require(input.CaptureScope.Distinct(StringComparer.Ordinal).Count()
                == input.CaptureScope.Length, "Duplicate discovery scope identity");
        }
    }

    /// <summary>
    /// JSON, null-reference and argument errors from reading or validating are rethrown as
    /// IOException with the cause kept as the inner exception.
    /// </summary>
    internal static WindowsDiscoveryInputs Read(
        string path, bool allowFixtureBinding = false)
    {
        try
        {
            var result = Evidence.Read<WindowsDiscoveryInputs>(path);
            ValidateData(result);
            return result;
        }
        catch (Exception e) when (e is JsonException or NullReferenceException
            or ArgumentException)
        {
            throw new IOException("Malformed Engine discovery/binding data", e);
        }
    }

    /// <summary>Present capture endpoints (active, disabled or unplugged) inside the discovery scope.</summary>
    internal static IEnumerable<string> Enumerate(WindowsDiscoveryInputs input)
    {
        // Active, disabled and unplugged capture endpoints are listed; not-present ones are
        // excluded. Each device is disposed once its id is read.
        using var enumerator = new MMDeviceEnumerator();
        var ids = new List<string>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture,
            DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged))
            using (device) ids.Add(device.ID);
        // A null scope admits every endpoint. The result is sorted ordinally, so the order does
        // not depend on enumeration order.
        return ids.Where(id => input.CaptureScope is null || input.CaptureScope.Contains(id, StringComparer.Ordinal))
            .Order(StringComparer.Ordinal).ToArray();
    }

    internal static WindowsInputs Bind(
        WindowsDiscoveryInputs input, string id, string stateDirectory,
        bool currentEndpointBinding = false, bool allowFixtureBinding = false)
    {
        _ = Core.GuidOf(id);
        Evidence.Require(input.CaptureScope is null || input.CaptureScope.Contains(
            id, StringComparer.Ordinal),
            "Exact endpoint outside generic discovery observation scope");
        var repository = input.Repository;
        // Evidence goes to a per-endpoint directory under engine-evidence, while shared state is
        // the state directory itself.
        var stateDir = Path.Combine(stateDirectory, "engine-evidence", Core.GuidOf(id));
        var sharedState = stateDirectory;
        var nativeProbe = input.NativeProbe;
        var nativeDll = input.NativeDll;
        var recipes = input.Recipes;
        // Only the borrowed resource whose path equals this endpoint's reference.pcm under
        // Structural.Data(id), compared case-insensitively, is kept.
        var borrowed = input.BorrowedResources
            .Where(r => r.Path.Equals(Path.Combine(
            Structural.Data(id), "reference.pcm"), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var qualifiedEndpoint = id;
        var qualifiedBuild = input.WindowsBuild;
        var mechanism = "GENERIC_DISCOVERY_NOT_PRIOR_LIVE_ACTIVATION_QUALIFICATION";
        var ipcPayload = input.IpcPayload;
        var sharedHistory = input.SharedHistory;
        // The per-endpoint activation scope and native baseline are looked up by id and are null
        // when absent.
        var activationScope = input.ActivationScopes?.GetValueOrDefault(id);
        var nativeBaseline = input.NativeBaselines?.GetValueOrDefault(id);
        // GenericDiscovery is always true here, so Qualification on these inputs takes one of its
        // generic branches.
        return new(repository, stateDir, sharedState, nativeProbe, nativeDll,
            recipes, borrowed, qualifiedEndpoint, qualifiedBuild, mechanism,
            ipcPayload, sharedHistory, activationScope, nativeBaseline,
            GenericDiscovery: true, AllowNativeDependencyBuild: true,
            CurrentEndpointBinding: currentEndpointBinding,
            BindingRefresh: input.BindingRefresh) { FixtureBinding = allowFixtureBinding };
    }
}

/// <summary>
/// Notifications arrive only after Start registers the callback; Dispose unregisters it and
/// releases the enumerator.
/// </summary>
internal sealed class WindowsDiscoveryWatch(Action<string, NoticeKind, int?> changed) :
    IMMNotificationClient, IDisposable
{
    private Action<string, NoticeKind, int?> notify = changed;
    private readonly MMDeviceEnumerator enumerator = new();

    internal void Start() => enumerator.RegisterEndpointNotificationCallback(this);

    private void Capture(string id, NoticeKind kind, int? state = null)
    {
        // A null id or an id without this prefix is dropped without notifying.
        if (id?.StartsWith("{0.0.1.00000000}.", StringComparison.OrdinalIgnoreCase) == true)
            notify(id, kind, state);
    }

    public void OnDeviceAdded(string id) => Capture(id, NoticeKind.Added);
    public void OnDeviceStateChanged(string id, DeviceState state) =>
        Capture(id, NoticeKind.State, (int)state);
    /// <summary>
    /// A removal is reported with the NotPresent state.
    /// </summary>
    public void OnDeviceRemoved(string id) =>
        Capture(id, NoticeKind.Removed, (int)DeviceState.NotPresent);
    /// <summary>
    /// Default changes are forwarded for capture only, without the role.
    /// </summary>
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string id)
    { if (flow == DataFlow.Capture) Capture(id, NoticeKind.Default); }
    public void OnPropertyValueChanged(string id, PropertyKey key) { }
    public void Dispose()
    {
        enumerator.UnregisterEndpointNotificationCallback(this);
        enumerator.Dispose();
    }
}
