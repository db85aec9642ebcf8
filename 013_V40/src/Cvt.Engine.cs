/*
 * Checks whether a captured endpoint state still fits a proposed capability and records which
 * registry locations the resulting contract depends on. ContractResolver.Resolve takes the device
 * JSON, the FX snapshot and the endpoint properties, runs a chain of checks that each return null
 * on failure, and builds an EndpointContract with a typed dependency list. SameContract and
 * ExternalNow later compare a newer state with a stored provenance; ExternalNow swaps values the
 * implementation wrote back to their baseline and throws when owned state changed.
 * FunctionalEvidence turns capture and ancestry JSON into failure messages or yes/no answers.
 * IntegratePropertyInputs maps a contract's dependencies to the endpoint property names it
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40
{
    // Static persistent contract. No endpoint GUID, track-specific parameter
    // block, property container, current registry value or device format.

    internal static class ContractResolver
    {
        /// <summary>
        /// Value name under which the device format sits in the Properties tree; Resolve,
        /// SameContract and IntegratePropertyInputs compare it through DeviceFormatBlob, not by
        /// plain value equality.
        /// </summary>
        internal const string DeviceFormat =
            "{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0";

        // Stable endpoint driver identity, taken from the adapter id, the
        // topology result and the nearest ancestor's driver, service and
        // hardware ids.
        internal static string DriverShape(JsonObject d)
        {
            // Keeps only the text after the last '#' of adapterId, so "a#b#c" gives "c", an id
            // without '#' is kept whole, and a missing adapterId gives null.
            string hardware =
                d["adapterId"]?.GetValue<string>()?.Split('#').LastOrDefault();

            // The topology node is embedded as it stands, so any change anywhere inside it changes
            // the resulting shape string.
            JsonNode navigation =
                d["topologyResult"];

            // Only the first ancestry entry is read here and in the next two lookups; a missing or
            // empty ancestry array makes driver, service and parentIds null.
            JsonNode driver =
                d["ancestry"]?.AsArray()
                    .FirstOrDefault()?["driver"];

            JsonNode service =
                d["ancestry"]?.AsArray()
                    .FirstOrDefault()?["service"];

            JsonNode parentIds =
                d["ancestry"]?.AsArray()
                    .FirstOrDefault()?["hardwareIds"];

            // An anonymous object serialises its members in declaration order and writes nulls as
            // JSON null, so two equal inputs give identical strings and Resolve can compare shapes
            // with plain string equality.
            return JsonSerializer.Serialize(
                new
                {
                    hardware,
                    navigation,
                    driver,
                    service,
                    parentIds
                });
        }

        /// <summary>
        /// Returns a copy of the tree without the value Resolve reads as bypass; all other values
        /// are kept, and the key match is ordinal and case-sensitive.
        /// </summary>
        internal static Tree WithoutBypass(Tree t) =>
            t with
            {
                Values = new SortedDictionary<string, Value>(
                    t.Values
                        .Where(v => v.Key != "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5")
                        .ToDictionary(v => v.Key, v => v.Value))
            };

        /// <summary>
        /// Thin wrapper so SameContract compares the placement-relevant part of two FX trees
        /// through one named entry point.
        /// </summary>
        internal static Tree PlacementInputs(Tree t) =>
            ContractRoles.Placement(t);

        /// <summary>
        /// Resolve returns null at the first failed check: matching driver shape and one of five
        /// known placements, strategy presence, strategy validation, cascade validity, FX shape and
        /// format, endpoint identity and active state, bypass encoding, and pack selection. Only
        /// when all pass does it build the dependency list and the contract.
        /// </summary>
        internal static EndpointContract Resolve(
            ContractState current, ContractCapabilities capability)
        {
            // The recipe matcher supplies the complete standalone candidate
            // operand state. The resolver validates invariants and constructs
            // a final capability below; it is not a second recipe language.
            if (capability == null ||
                capability.DriverShape != DriverShape(current.Device) ||
                (capability.Placement != "SFX1_DEFAULT" &&
                 capability.Placement != "SFX1_CASCADE" &&
                 capability.Placement != "LFX1" &&
                 capability.Placement != "MFX1_DEFAULT" &&
                 capability.Placement != "MFX1_CASCADE"))
                return null;
            // Both MFX1 placements need a strategy; SFX1 and LFX1 placements pass this step
            // without one.
            if (capability.Placement.StartsWith(
                    "MFX1_", StringComparison.Ordinal) &&
                capability.Strategy == null)
                return null;
            // Strategy validation runs for every placement, including those with a null strategy;
            // any false result rejects the capability.
            if (!TechnicalStrategies.Validate(current, capability))
                return null;
            // Cascade candidates are checked only for SFX1_CASCADE; SFX1_DEFAULT and the other
            // placements skip this step.
            if (capability.Placement == "SFX1_CASCADE" &&
                !ContractCandidates.ValidCascade(current, capability))
                return null;
            // Because && binds tighter than ||, the format check applies only when
            // capability.Format is non-null; a capability without a format accepts any device
            // format, while the FX shape must always match.
            if (!ContractRoles.SamePlacement(
                    capability.FxShape, current.Snapshot.Fx) ||
                capability.Format != null && !DeviceFormatBlob.Same(
                    capability.Format,
                    current.Properties.Values.GetValueOrDefault(DeviceFormat)))
                return null;

            // The id from the device JSON must equal the endpoint captured in the snapshot, and
            // state must be 1, the same active value FunctionalEvidence.Endpoint requires.
            string endpoint = current.Device["id"]?.GetValue<string>();

            // Contract authority belongs only to the captured active instance.
            if (current.Snapshot.Endpoint != endpoint ||
                current.Device["state"]?.GetValue<int>() != 1)
                return null;

            // A null pack skips the overlay branch below and fails the republish branch.
            string pack = RegistryState.Text(
                current.Properties,
                "{c876062a-a276-4ed6-b15b-3962e69007f8},2");

            // The bypass value comes from the snapshot FX tree; an absent value leaves bypass null
            // and skips the encoding check.
            Value bypass = current.Snapshot.Fx.Values.GetValueOrDefault(
                "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5");

            // A present bypass must be a four-byte DWORD holding 0 or 1; any other type, length or
            // number rejects, so the reads of its bytes further down see only these two values.
            if (bypass != null)
            {
                // 4 = REG_DWORD
                if (bypass.Type != 4u ||
                    Convert.FromBase64String(bypass.Bytes).Length != 4 ||
                    BitConverter.ToUInt32(
                        Convert.FromBase64String(bypass.Bytes)) > 1)
                    return null;
            }

            // Variant stays null when there is no pack, or when the pack equals the GUID tested
            // below, unless the republish branch sets it.
            string variant = null;

            // The comparison ignores case; any other pack counts as an overlay and must appear in
            // capability.OverlayPacks, again compared without case.
            if (pack != null &&
                !string.Equals(
                    pack, "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (!capability.OverlayPacks.Contains(
                        pack, StringComparer.OrdinalIgnoreCase))
                    return null;

                // When ContractSemantics.Enabled reports the bypass as enabled the variant is
                // classic-absent; otherwise a stored 1 gives classic-disabled, and any other value
                // leaves null and rejects the overlay.
                variant = ContractSemantics.Enabled(bypass)
                    ? "selected-pack-classic-absent"
                    : BitConverter.ToUInt32(
                            Convert.FromBase64String(bypass.Bytes)) == 1
                        ? "selected-pack-classic-disabled"
                        : null;

                // An overlay pack with no recognised bypass state gives no contract at all, rather
                // than a contract without a variant.
                if (variant == null)
                    return null;
            }

            // A captured contract with always-empty selection can be renewed on
            // an endpoint brought back to that state.
            if (capability.RepublishBypass)
            {
                // Republish needs exactly the pack the overlay branch skips, so this branch only
                // ever replaces a null variant; string.Equals with a null pack is false, so a
                // missing pack rejects here.
                if (!string.Equals(
                        pack, "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}",
                        StringComparison.OrdinalIgnoreCase) ||
                    !ContractSemantics.Enabled(bypass))
                    return null;

                // The republish variant wins over the null left by the pack check above.
                variant = "driver-pack-classic-absent-republish-zero";
            }

            // The FX path is computed once here so the endpoint's own key can be derived from it
            // for the DeviceState dependency.
            string fx = Structural.Fx(endpoint);

            // Eight fixed dependencies, then one Owned entry per candidate property name on the FX
            // key, then one Shared entry per native reference under the CLSID root. The
            // DeviceState entry drops the trailing "FxProperties" and any backslashes from the FX
            // path, so a path ending in "\{id}\FxProperties" yields the "\{id}" key.
            ContractDependency[] dependencies = new[]
                {
                    new ContractDependency(
                        Structural.Fx(endpoint), null,
                        "Effective FX topology, processing modes, bypass and referenced effects",
                        DependencyUse.Contract),
                    new ContractDependency(
                        EffectPolicyIntent.PropertiesPath(endpoint),
                        DeviceFormat,
                        "Format/capability used by this proven recipe",
                        DependencyUse.Contract),
                    new ContractDependency(
                        EffectPolicyIntent.PropertiesPath(endpoint),
                        "{c876062a-a276-4ed6-b15b-3962e69007f8},2",
                        "Effective effect-pack selection",
                        DependencyUse.Intent),
                    new ContractDependency(
                        EffectPolicyIntent.PropertiesPath(endpoint),
                        "{c876062a-a276-4ed6-b15b-3962e69007f8},3",
                        "Windows effect-selection state",
                        DependencyUse.Observation),
                    new ContractDependency(
                        fx.Substring(0, fx.Length - "FxProperties".Length)
                            .TrimEnd('\\'),
                        "DeviceState",
                        "Current endpoint availability/instance",
                        DependencyUse.Identity),
                    new ContractDependency(
                        Structural.ComFor(CandidateProfile.ClassOf(
                            current.Snapshot)), null,
                        "Owned COM registration", DependencyUse.Shared),
                    new ContractDependency(
                        Structural.ApoFor(CandidateProfile.ClassOf(
                            current.Snapshot)), null,
                        "Owned APO registration", DependencyUse.Shared),
                    new ContractDependency(
                        Structural.Config(endpoint), null,
                        "Owned endpoint routing/configuration",
                        DependencyUse.Owned)
                }
                .Concat(CandidateProfile.Properties.Select(name =>
                    new ContractDependency(
                        Structural.Fx(endpoint), name,
                        "Exact candidate transport/delegation operand",
                        DependencyUse.Owned)))
                .Concat(TechnicalStrategies.NativeReferences(
                    current.Snapshot.Fx).Select(path =>
                    new ContractDependency(
                        @"SOFTWARE\Classes\CLSID\" + path, null,
                        "Referenced effect implementation",
                        DependencyUse.Shared)))
                .ToArray();

            // With unchanged chains only the binaries the strategy requires
            // remain referenced implementations.
            if (capability.Strategy?.Preservation == "UNCHANGED_CHAINS")
            {
                // The strategy needs a contract to compute its binaries before the final list
                // exists, so a provisional one with the same endpoint, placement, lifecycle,
                // variant and capability but no dependencies is passed in.
                string[] required = TechnicalStrategies.RequiredBinaryIds(
                    current,
                    new EndpointContract(
                        endpoint,
                        capability.Placement,
                        "FAST_APPLY",
                        variant,
                        capability,
                        Array.Empty<ContractDependency>()));

                // Non-reference entries always stay; a referenced implementation stays only if its
                // path ends with one of the required ids, ignoring case. An empty required list
                // therefore drops every referenced implementation.
                dependencies = dependencies
                    .Where(d =>
                        d.Reason != "Referenced effect implementation" ||
                        required.Any(child => d.Path.EndsWith(
                            child, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            }

            // The lifecycle is always FAST_APPLY here, the same value used for the provisional
            // contract above.
            return new EndpointContract(
                endpoint,
                capability.Placement,
                "FAST_APPLY",
                variant,
                capability,
                dependencies);
        }

        // The same contract keeps placement, policy variant, lifecycle,
        // placement inputs, PLCP state, effect-pack selection and device format.
        internal static bool SameContract(ContractProvenance old,
            ContractState desired, EndpointContract candidate) =>
            candidate != null &&
            candidate.Placement == old.Contract.Placement &&
            candidate.PolicyVariant == old.Contract.PolicyVariant &&
            candidate.Lifecycle == old.Contract.Lifecycle &&
            RegistryState.Equal(
                PlacementInputs(old.External.Snapshot.Fx),
                PlacementInputs(desired.Snapshot.Fx)) &&
            old.External.Snapshot.Fx.Values.GetValueOrDefault(
                "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5") ==
            desired.Snapshot.Fx.Values.GetValueOrDefault(
                "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5") &&
            old.External.Properties.Values.GetValueOrDefault(
                "{c876062a-a276-4ed6-b15b-3962e69007f8},2") ==
            desired.Properties.Values.GetValueOrDefault(
                "{c876062a-a276-4ed6-b15b-3962e69007f8},2") &&
            DeviceFormatBlob.Same(
                old.External.Properties.Values.GetValueOrDefault(
                    DeviceFormat),
                desired.Properties.Values.GetValueOrDefault(DeviceFormat));

        // Strip resolved endpoint outputs before comparing with an external
        // baseline. Candidate adoption remembers observation-only snapshots;
        // this keeps semantic inputs authoritative without rejecting the
        // implementation's own effective capability/prefix materialization.
        internal static ContractState ExternalNow(
            ContractProvenance prior, ContractState now)
        {
            // ExternalNow rebuilds what the external baseline would look like now. It throws
            // IOException, not null, when the device instance, the owned COM, APO or config trees,
            // the candidate operands or the FX security differ from what was applied; only after
            // all these checks does it strip the implementation's own writes.
            if (!RestoreStatus.SameDevice(
                    prior.External.Device, now.Device))
                throw new IOException(
                    "Contract instance changed; no snapshot transfer");

            // A value still equal to what was applied is treated as the implementation's own write
            // and reverted: with an absent original and an applied 1, a current 1 is removed and a
            // current 2 is kept as an external change.
            void Strip(SortedDictionary<string, Value> values,
                Tree original, Tree applied, string name)
            {
                if (values.GetValueOrDefault(name) ==
                    applied.Values.GetValueOrDefault(name))
                {
                    Value baseline = original.Values.GetValueOrDefault(name);
                    if (baseline == null)
                        values.Remove(name);
                    else
                        values[name] = baseline;
                }
            }

            // Each owned tree is compared with what was applied, not with the external baseline,
            // so any edit made after application aborts the transfer.
            foreach (var x in new[]
            {
                (prior.Applied.Snapshot.Com, now.Snapshot.Com),
                (prior.Applied.Snapshot.Apo, now.Snapshot.Apo),
                (prior.Applied.Snapshot.Config, now.Snapshot.Config)
            })
                if (!RegistryState.Equal(x.Item1, x.Item2))
                    throw new IOException(
                        "Owned registration/configuration changed externally; destructive retirement requires review");

            // Exact effector operands were applied by the implementation.
            // If Windows supplies a different effective operand, that is new
            // external coexistence, not something to strip or restore.
            if (!CandidateProfile.SameOperands(
                    prior.Applied.Snapshot.Fx, now.Snapshot.Fx))
                throw new IOException(
                    "Candidate transport/delegation operands changed externally; no inferred restoration");
            // The FX security must match the applied snapshot exactly; any difference throws
            // before any value is stripped.
            if (prior.Applied.Snapshot.Fx.Security !=
                now.Snapshot.Fx.Security)
                throw new IOException(
                    "FX security changed; no inferred restoration authority");

            // Strip works on these copies, so the trees inside now are left untouched.
            SortedDictionary<string, Value> fx =
                new SortedDictionary<string, Value>(
                    now.Snapshot.Fx.Values);

            SortedDictionary<string, Value> p =
                new SortedDictionary<string, Value>(
                    now.Properties.Values);

            // Only the FX value names Structural.TouchedFor lists for the prior placement are
            // reverted; other FX values pass through as observed now.
            foreach (string n in Structural.TouchedFor(
                     prior.Contract.Placement))
                Strip(fx, prior.External.Snapshot.Fx,
                      prior.Applied.Snapshot.Fx, n);

            // Property values are reverted only when the prior contract had a policy variant, and
            // only for named Intent dependencies on the endpoint's Properties path.
            if (prior.Contract.PolicyVariant != null)
                foreach (var d in ContractRoles.Dependencies(
                         prior.External, prior.Contract)
                    .Where(d => d.Path ==
                        EffectPolicyIntent.PropertiesPath(
                            prior.Contract.Endpoint) &&
                        d.Use == DependencyUse.Intent &&
                        d.ValueName != null))
                    Strip(p, prior.External.Properties,
                          prior.Applied.Properties, d.ValueName);

            // When the baseline FX key did not exist and stripping left no values and no children,
            // the prior external tree is reused, so a key absent before stays in its absent form.
            Tree nfx =
                prior.External.Snapshot.Fx.Exists ||
                fx.Count != 0 ||
                now.Snapshot.Fx.Children.Count != 0
                    ? now.Snapshot.Fx with { Values = fx }
                    : prior.External.Snapshot.Fx;

            // Com, Apo and Config come from the prior external snapshot and only Fx is replaced;
            // the device, stripped properties and Technical come from now.
            return new ContractState(
                now.Device,
                prior.External.Snapshot with { Fx = nfx },
                now.Properties with { Values = p },
                now.Technical);
        }

        /// <summary>
        /// Same replace-or-remove step as the local Strip in ExternalNow, for callers outside that
        /// method.
        /// </summary>
        internal static void StripResolved(
            SortedDictionary<string, Value> values,
            Tree original, Tree applied, string name)
        {
            if (values.GetValueOrDefault(name) ==
                applied.Values.GetValueOrDefault(name))
            {
                Value baseline = original.Values.GetValueOrDefault(name);
                if (baseline == null)
                    values.Remove(name);
                else
                    values[name] = baseline;
            }
        }
    }

    internal static class FunctionalEvidence
    {
        internal const string Model = "functional-v3-health-informational";

        // Accept only an active endpoint whose nearest ancestors report no
        // status error, no problem code and a started instance.
        internal static bool Endpoint(JsonObject d)
        {
            // Anything but state 1, or an ancestry that is missing, not an array or empty, fails
            // before any ancestor is inspected.
            if (d["state"]?.GetValue<int>() != 1 ||
                d["ancestry"] is not JsonArray a || a.Count == 0)
                return false;

            // Take(2) checks at most the first two ancestors, so a single ancestor is checked
            // alone. Missing fields fail because null never equals 0, and started defaults to
            // false.
            return a.Take(2).All(n =>
                n?["statusResult"]?.GetValue<int>() == 0 &&
                n?["problem"]?.GetValue<int>() == 0 &&
                (n?["started"]?.GetValue<bool>() ?? false));
        }

        // A valid capture is complete media delivery with healthy completion.
        internal static string[] CaptureFailures(
            JsonObject c, int seconds)
        {
            // An observation object switches to the observation rules, whose window length comes
            // from actualSeconds; otherwise the caller's fixed seconds are used.
            if (c["observation"] is JsonObject observation)
                return ObservationFailures(c, observation);
            return WindowFailures(c, seconds);
        }

        private static string[] ObservationFailures(
            JsonObject c, JsonObject observation)
        {
            // An unknown protocol returns a single failure and skips every other check.
            if (observation["protocol"]?.GetValue<string>() !=
                "functional-observation-v1")
                return new[] { "Unknown functional observation protocol" };

            // A missing actualSeconds becomes 0; that fails the two-second check below and makes
            // the window frame requirement rate × (0 − 1) negative, so that requirement never
            // fires.
            double actual = observation["actualSeconds"]?.GetValue<double>() ??
                0;
            List<string> b = WindowFailures(c, actual).ToList();
            if (!double.IsFinite(actual) || actual < 2.0)
                b.Add("Minimum two-second wall observation not established");
            // The bounds must be exactly 2 and 12; a missing field fails because null never equals
            // either number.
            if (observation["minimumSeconds"]?.GetValue<double>() != 2.0 ||
                observation["maximumSeconds"]?.GetValue<double>() != 12.0)
                b.Add("Unexpected functional observation bounds");
            // The proof needs at least two audit entries, each with qpc100ns and position, plus a
            // positive rate; only then is SampleTiming.Evaluate asked whether the timing is
            // normal.
            if (c["packetAudit"] is JsonArray p && p.Count >= 2 &&
                p.All(n => n?["qpc100ns"] != null && n["position"] != null) &&
                c["rate"]?.GetValue<double>() > 0)
            {
                // The same predicate that governs captures operationally is the
                // packet-clock proof; never replace it with a rounded rate.
                if (!SampleTiming.Evaluate(c).Normal)
                    b.Add("Complete two-second nominal packet-clock proof missing");
            }
            else
                b.Add("Complete packet-clock proof missing");

            // Distinct removes only identical messages, so a timing failure reported both here and
            // by WindowFailures can appear with two different wordings.
            return b.Distinct().ToArray();
        }

        private static string[] WindowFailures(
            JsonObject c, double seconds)
        {
            // The field's JSON text is parsed with the invariant culture; a missing field or a
            // JSON string such as "48000", whose text includes quotes, fails to parse and counts
            // as 0.
            double Number(string l) => double.TryParse(
                c[l]?.ToJsonString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double n) ? n : 0;

            List<string> b = new List<string>();
            double rate = Number("rate"), channels = Number("channels"),
                frames = Number("frames");

            // A zero or unparsable rate or channel count is reported once as an invalid format.
            if (!double.IsFinite(rate) || rate <= 0 ||
                !double.IsFinite(channels) || channels <= 0)
                b.Add("Missing/invalid capture format");
            if (c["finite"]?.GetValue<bool>() != true)
                b.Add("Finite PCM not proven");
            // Frames must be positive and at least two packets must be reported.
            if (!double.IsFinite(frames) || frames <= 0 ||
                Number("packets") < 2)
                b.Add("Capture frames/packets did not advance");
            // One second of slack: with rate 48000 and 12 seconds, at least 48000 × 11 = 528000
            // frames are needed; the 6-second check in Operational needs 240000.
            if (rate > 0 && frames < rate * (seconds - 1))
                b.Add("Delivered frame count below capture-window requirement");
            if (c["monotonicPosition"]?.GetValue<bool>() != true)
                b.Add("Monotonic frame positions not proven");
            // A missing positionGaps fails too, because null never equals 0.
            if (c["positionGaps"]?.GetValue<int>() != 0)
                b.Add("Actual frame-position gaps or missing position evidence");

            if (c["packetAudit"] is JsonArray p && p.Count >= 2)
            {
                // Positions missing on the first or last audit entry count as 0, so the delta is
                // last minus first with that default.
                double frameDelta = (p[^1]?["position"]?.GetValue<double>() ??
                    0) - (p[0]?["position"]?.GetValue<double>() ?? 0);

                if (!double.IsFinite(frameDelta) || frameDelta <= 0)
                    b.Add("Audited frame positions stalled");

                // When any entry lacks clock or position data, the timing evaluation below is
                // skipped entirely.
                if (p.Any(n => n?["qpc100ns"] == null || n["position"] == null))
                    b.Add("Packet-clock evidence missing");
                else if (rate > 0)
                {
                    // qpc100ns is counted in 100-nanosecond units, so dividing by 1e7 gives
                    // seconds: entries 20,000,000 apart give 2.0. Spans under two seconds add no
                    // timing failure here.
                    double delta = ((double)(p[^1]!["qpc100ns"]) -
                        (double)p[0]!["qpc100ns"]) / 1e7;
                    if (!double.IsFinite(delta) || delta <= 0)
                        b.Add("Packet clock did not advance");
                    else if (delta >= 2.0)
                    {
                        TimingResult result =
                            SampleTiming.Evaluate(c);

                        if (!result.Normal)
                            b.Add("Packet-clock timing: " + result.Reason);
                    }
                }
            }
            else
                b.Add("Packet progression evidence missing");

            return b.ToArray();
        }

        /// <summary>
        /// The default of 12 seconds equals the maximum observation bound checked above.
        /// </summary>
        internal static bool Capture(JsonObject c, int seconds = 12) =>
            CaptureFailures(c, seconds).Length == 0;

        // Health telemetry remains visible but cannot alter the policy.
        // Native APO status, observer liveness and a clean observer exit are
        // mandatory operational handshakes next to a valid capture.
        internal static bool Operational(JsonObject c, bool native,
            bool live, int observerExit)
        {
            // && short-circuits, so the capture is judged only after the native, live and
            // exit-code handshakes pass, and then against a 6-second window.
            return native && live && observerExit == 0 &&
                Capture(c, 6);
        }

        /// <summary>
        /// Produces text only: the prefix reads as a warning when discontinuities is positive or
        /// streamHealthy is false, with missing fields counted as healthy. Raw JSON nodes are
        /// appended, so a missing field shows as empty text.
        /// </summary>
        internal static string Health(JsonObject c) =>
            (((c["discontinuities"]?.GetValue<int>() ?? 0) <= 0 &&
              c["streamHealthy"]?.GetValue<bool>() != false)
                ? "Health telemetry"
                : "Health warning") +
            " (informational): discontinuities=" +
            c["discontinuities"] + ", position gaps=" +
            c["positionGaps"] + ", RMS=" + c["rms"] +
            ", stream summary=" + c["streamHealthy"];
    }

    internal static class IntegratePropertyInputs
    {
        // A specific contract is authoritative about which inputs it consumes.
        // The device format and effect-pack selection/state are always read;
        // a contract adds the named endpoint-property values it depends on.
        internal static string[] Names(string endpoint,
            EndpointContract contract)
        {
            // The first name equals ContractResolver.DeviceFormat; the other two are the keys
            // Resolve lists as Intent and Observation dependencies.
            string[] common =
            {
                "{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0",
                "{c876062a-a276-4ed6-b15b-3962e69007f8},2",
                "{c876062a-a276-4ed6-b15b-3962e69007f8},3"
            };

            // A null contract yields only the common names; otherwise named dependencies on the
            // endpoint's Properties path, matched without case, are added.
            IEnumerable<string> specific = contract?.Dependencies
                .Where(d =>
                    string.Equals(
                        d.Path,
                        EffectPolicyIntent.PropertiesPath(endpoint),
                        StringComparison.OrdinalIgnoreCase) &&
                    d.ValueName != null)
                .Select(d => d.ValueName)
                ?? Array.Empty<string>();

            // Duplicates differing only in case collapse to the first occurrence, and the sorted
            // order makes the array stable for comparison.
            return common
                .Concat(specific)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // A contract consumes the whole Properties key when it declares a
        // dependency on that path without a value name.
        internal static bool Whole(string endpoint,
            EndpointContract contract)
        {
            // A null contract gives false through the == true comparison; any dependency on the
            // Properties path without a value name makes the whole key consumed.
            return contract?.Dependencies.Any(d =>
                d.ValueName == null &&
                string.Equals(
                    d.Path,
                    EffectPolicyIntent.PropertiesPath(endpoint),
                    StringComparison.OrdinalIgnoreCase)) == true;
        }
        /// <summary>
        /// The whole-key case is tested first, so a whole-key contract consumes every name without
        /// building the name list.
        /// </summary>
        internal static bool Consumes(string endpoint,
            EndpointContract contract, string name) =>
            Whole(endpoint, contract) ||
            Names(endpoint, contract).Contains(
                name, StringComparer.OrdinalIgnoreCase);

        // Keep only the contract's stated consumption set, never narrow when
        // the contract depends on the entire Properties key. The device format
        // is always compared by its blob identity.
        internal static Tree Project(
            Tree properties, string endpoint, EndpointContract contract) =>
            Whole(endpoint, contract)
                ? properties with
                {
                    Values = new SortedDictionary<string, Value>(
                        properties.Values.ToDictionary(
                            p => p.Key,
                            p => p.Key.Equals(
                                "{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0",
                                StringComparison.OrdinalIgnoreCase)
                                ? DeviceFormatBlob.Identity(p.Value)
                                : p.Value),
                        StringComparer.OrdinalIgnoreCase)
                }
                : properties with
                {
                    Values = new SortedDictionary<string, Value>(
                        properties.Values
                            .Where(p => Names(endpoint, contract).Contains(
                                p.Key, StringComparer.OrdinalIgnoreCase))
                            .ToDictionary(
                                p => p.Key,
                                p => p.Key.Equals(
                                    "{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0",
                                    StringComparison.OrdinalIgnoreCase)
                                    ? DeviceFormatBlob.Identity(p.Value)
                                    : p.Value),
                        StringComparer.OrdinalIgnoreCase),
                    Children = new SortedDictionary<string, Tree>(
                        StringComparer.OrdinalIgnoreCase)
                };
    }
}
