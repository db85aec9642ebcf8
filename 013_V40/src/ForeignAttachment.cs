/*
 * Works out how an endpoint's processing attachments relate to a committed owner, and prepares the
 * states used to integrate or restore it. ForeignOwnership reads the Fx values of a contract
 * snapshot to see whether a candidate is attached. When the owner's attachment is gone, it
 * relinquishes the owner. It also builds baseline contracts, either for ordinary integration or
 * from the owner's retained external snapshot. ForeignPrivateExecution binds a reviewed provider
 * eviction to the live store, applies it as a journaled member write followed by a child deletion,
 * and reloads the recorded write-ahead so it can be checked against the review. ForeignProcessing
 * sorts every attachment slot into skipped, resolved foreign or unresolved, and the baseline
 * builders use it as a gate.
 */
namespace V40;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class ForeignOwnership
{
  internal static bool Attached(EndpointOwner owner, ContractState current)
  => CandidateProfile.OwnedAttachment(owner, current);

  /// <summary>
  /// True when at least one Fx value name accepted by ForeignDisplacement.Attachment holds text
  /// that CandidateProfile treats as a candidate; an Fx tree with no such slots gives false.
  /// </summary>
  internal static bool AnyAttached(ContractState current)
  => current.Snapshot.Fx.Values.Keys
  .Where(ForeignDisplacement.Attachment)
  .Any(slot => CandidateProfile.IsCandidate(
    RegistryState.Text(current.Snapshot.Fx, slot)));

  /// <summary>
  /// Relinquishes the current owner only when the device state is 1 and the owner's attachment is
  /// no longer present. Each check must pass in order: same device and endpoint, an unchanged
  /// committed owner, then the currentAuthority callback. IO and invalid-operation failures return
  /// the unchanged state, false and the failure message.
  /// </summary>
  internal static ForeignOwnershipObservation Observe(
  string directory, CurrentState current,
  Func<string, Tree> readPrivate, Func<string, bool> registeredApo,
  Func<bool> currentAuthority
  )
  {
    var owner = current.Owner;
    // With no owner, a device state other than 1, or an owner still attached, nothing is
    // relinquished and no message is returned.
    if (owner is null
    || current.Contract.Device["state"]?.GetValue<int>() != 1
    || Attached(owner, current.Contract))
      return new(current, false, null);
    try
    {
      Evidence.Require(RestoreStatus.SameDevice(
        owner.Contract.Applied.Device, current.Contract.Device)
      && owner.Endpoint == current.Contract.Snapshot.Endpoint,
        "Foreign observation exact device differs");
      var chain = new OwnerStore(Path.Combine(directory, "owners"));
      // Compares serialized forms, so any difference between the committed owner in the store and
      // the one held in memory stops the relinquishment.
      Evidence.Require(
        Evidence.Serialize(chain.RequireCommitted(
        directory, owner.Endpoint))
        == Evidence.Serialize(owner),
        "Current committed owner changed during foreign observation");
      var latest = chain.Latest(owner.Endpoint);
      var release = new ForeignRelinquishment(
        owner, latest.Operation, latest.Revision,
        current.Contract, null, DateTime.UtcNow);
      // Checked after the release is built and just before publishing, so a change in authority
      // during the store reads above still blocks the write.
      Evidence.Require(currentAuthority(),
        "Consumed foreign observation changed before relinquishment");
      var publication = chain.Relinquish(current, release);
      // On success the owner is cleared and the history from the publication is kept, which lets
      // RetainedConfig and NativeBaseline still find this owner through ForeignHistory.
      return new(current with
      {
        Owner = null,
        ForeignHistory = publication.ForeignHistory
      }, true, null);
    }
    catch (Exception problem) when (problem is IOException or InvalidOperationException)
    {
      return new(current, false, problem.Message);
    }
  }

  /// <summary>
  /// True only when the live owner, or failing that the historical one, matches this endpoint and
  /// device, its external snapshot had no Config, and the current Config equals the one the owner
  /// applied. In that case the present Config is the owner's own write.
  /// </summary>
  internal static bool RetainedConfig(CurrentState current)
  {
    var owner = current.Owner
    ?? current.ForeignHistory?.Owner;
    return owner is not null
    && owner.Endpoint == current.Contract.Snapshot.Endpoint
    && RestoreStatus.SameDevice(owner.Contract.Applied.Device, current.Contract.Device)
    && !owner.Contract.External.Snapshot.Config.Exists
    && RegistryState.Equal(
      current.Contract.Snapshot.Config,
      owner.Contract.Applied.Snapshot.Config);
  }

  internal static bool UnownedAttachment(CurrentState current)
  => current.Owner is null && AnyAttached(current.Contract);

  /// <summary>
  /// Drops only the OriginalSfx and AppliedModes values. For example, a Config holding just those
  /// two values and no children becomes Evidence.Empty, not an existing key with no values.
  /// </summary>
  internal static Tree WithoutRoutingConfig(Tree config)
  {
    var values = new SortedDictionary<string, Value>(config.Values);
    values.Remove("OriginalSfx");
    values.Remove("AppliedModes");
    return values.Count != 0 || config.Children.Count != 0
    ? config with { Values = values }
    : Evidence.Empty;
  }

  /// <summary>
  /// Same checks as IntegrationExternal, but it reports the first IO or invalid-operation failure
  /// message instead of throwing, and returns null when integration would succeed.
  /// </summary>
  internal static string? IntegrationReason(CurrentState current)
  {
    try
    {
      _ = IntegrationExternal(current);
      return null;
    }
    catch (Exception problem) when (problem is IOException or InvalidOperationException)
    {
      return problem.Message;
    }
  }

  /// <summary>
  /// Builds the contract that ordinary integration would start from, with no owner present. Each
  /// candidate attachment slot is redirected to the current child when that child parses as a
  /// non-empty GUID. Otherwise the slot and its mode value are set to null.
  /// </summary>
  internal static ContractState IntegrationExternal(CurrentState current)
  {
    Evidence.Require(current.Owner is null,
      "Current NorreVio owner requires its owned structural semantics");
    ForeignProcessing.RequireOrdinaryIntegration(current.Contract);
    var snapshot = current.Contract.Snapshot;
    var fx = snapshot.Fx;
    var currentChild = CandidateProfile.CurrentChild(snapshot);
    // An empty or unparsable child, or the all-zero GUID, counts as not owned, so candidate slots
    // are cleared rather than redirected.
    var currentOwned = !string.IsNullOrEmpty(currentChild)
      && Guid.TryParse(currentChild, out var currentGuid)
      && currentGuid != Guid.Empty;
    foreach (var slot in fx.Values.Keys.Where(ForeignDisplacement.Attachment).ToArray())
    {
      if (!CandidateProfile.IsCandidate(RegistryState.Text(fx, slot)))
        continue;
      // Checked only once a candidate slot is found, so a candidate child blocks integration only
      // where redirecting would point a slot back at a candidate.
      Evidence.Require(!CandidateProfile.IsCandidate(currentChild),
        "Current routing delegates NorreVio recursively");
      fx = Evidence.Set(fx, slot,
        currentOwned ? Evidence.Text(currentChild) : null);
      if (!currentOwned)
        fx = Evidence.Set(fx, ForeignDisplacement.Mode(slot), null);
    }

    // OriginalSfx is taken from the rewritten Fx, using the ",5" slot first, then ",1", then an
    // empty string when neither has text.
    var baseline = current.Contract with
    {
      Snapshot = snapshot with
      {
        Fx = fx,
        Config = WithoutRoutingConfig(snapshot.Config),
        OriginalSfx = RegistryState.Text(
          fx,
          "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5")
        ?? RegistryState.Text(
          fx,
          "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1")
        ?? ""
      }
    };
    // Checked again on the rewritten baseline, because redirecting slots to the child can expose
    // foreign or unresolved processing that the first check did not see.
    ForeignProcessing.RequireOrdinaryIntegration(baseline);
    return baseline;
  }

  /// <summary>
  /// Uses the live owner first, then the one kept in ForeignHistory after relinquishment; with
  /// neither, it throws IOException.
  /// </summary>
  internal static ContractState NativeBaseline(CurrentState current)
  {
    var owner = current.Owner
      ?? current.ForeignHistory?.Owner
      ?? throw new IOException("Exact retained ownership provenance absent");
    return NativeBaseline(current, owner);
  }

  /// <summary>
  /// Restores each candidate or foreign attachment slot, with its mode value, from the owner's
  /// external snapshot. It also takes the Config from that snapshot. Replacement is refused when
  /// the endpoint or device differs, when the current Config is not the owner's own, or when
  /// current processing is unresolved.
  /// </summary>
  internal static ContractState NativeBaseline(
  CurrentState current, EndpointOwner owner)
  {
    Evidence.Require(owner.Endpoint == current.Contract.Snapshot.Endpoint
      && RestoreStatus.SameDevice(owner.Contract.Applied.Device, current.Contract.Device),
      "Historical provenance cannot transfer endpoint identity");
    ForeignProcessing.RequireOrdinaryIntegration(owner.Contract.External);
    // A missing current Config always passes. An existing one passes only when the external
    // snapshot had none and the current Config equals what the owner applied.
    Evidence.Require(
      !current.Contract.Snapshot.Config.Exists
      || (!owner.Contract.External.Snapshot.Config.Exists
        && RegistryState.Equal(current.Contract.Snapshot.Config,
          owner.Contract.Applied.Snapshot.Config)),
      "Current Config differs from exact retained responsibility");
    string placement = Structural.PlacementSlot(
      owner.Contract.Contract.Placement);
    var foreign = ForeignProcessing.Observe(current.Contract);
    var fx = current.Contract.Snapshot.Fx;
    Evidence.Require(!foreign.Unresolved,
      "Unresolved current processing cannot establish safe replacement authority");
    foreach (var slot in fx.Values.Keys
      .Where(ForeignDisplacement.Attachment)
      .ToArray())
    {
      bool candidate = CandidateProfile.IsCandidate(RegistryState.Text(fx, slot));
      bool foreignAttached = foreign.Attachments.Any(a =>
        a.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase));
      if (!candidate && !foreignAttached)
        continue;
      // A candidate may be replaced only in the owner's placement slot, and only while the owner
      // is still attached there. A foreign attachment without a candidate is replaced in any slot.
      Evidence.Require(!candidate
        || (slot.Equals(placement, StringComparison.OrdinalIgnoreCase)
          && Attached(owner, current.Contract)),
        "NorreVio outside its exact committed surface cannot borrow restoration authority");
      fx = Evidence.Set(fx, slot,
        Evidence.RegistryValue(owner.Contract.External.Snapshot.Fx, slot));
      var mode = ForeignDisplacement.Mode(slot);
      fx = Evidence.Set(fx, mode,
        Evidence.RegistryValue(owner.Contract.External.Snapshot.Fx, mode));
    }
    return current.Contract with
    {
      Snapshot = current.Contract.Snapshot with
      {
        Fx = fx,
        Config = owner.Contract.External.Snapshot.Config,
        OriginalSfx = RegistryState.Text(
          fx, "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5")
        ?? RegistryState.Text(
          fx, "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1")
        ?? ""
      }
    };
  }
}

static class ForeignPrivateExecution
{
  /// <summary>
  /// Verifies the reviewed state and rereads the store. It confirms the target still matches the
  /// review, then lets the only adapter with the reviewed id describe the live state. Single throws
  /// when no adapter, or more than one, has that id.
  /// </summary>
  internal static ForeignProviderEndpointState Bind(
  ForeignProviderEndpointState reviewed,
  IForeignPrivateStore store)
  {
    ForeignPrivateProviders.Verify(reviewed);
    var current = store.Read(reviewed.RootPath);
    RequireTargetBefore(reviewed, current);
    var adapter = ForeignPrivateProviders.Adapters
      .Single(a => a.Id == reviewed.Adapter);
    return adapter.Describe(reviewed.Endpoint, current);
  }

  /// <summary>
  /// The live child must equal the reviewed child exactly. A missing live child is compared as
  /// Evidence.Empty. RemoveMember runs against the live membership value with the endpoint GUID and
  /// its result is discarded. A missing member value throws IOException.
  /// </summary>
  static void RequireTargetBefore(
  ForeignProviderEndpointState reviewed, Tree current)
  {
    Evidence.Require(current.Exists
      && ForeignPrivateEviction.Exact(
        current.Children.GetValueOrDefault(reviewed.ChildName) ?? Evidence.Empty,
        reviewed.Before.Children[reviewed.ChildName]),
      "Reviewed exact provider target child changed");
    ForeignPrivateEviction.RemoveMember(
      current.Values.GetValueOrDefault(reviewed.MemberName)
      ?? throw new IOException("Provider membership disappeared"),
      Core.GuidOf(reviewed.Endpoint));
  }

  internal static void RequireBefore(
  ForeignProviderEndpointState reviewed, IForeignPrivateStore store)
  => RequireTargetBefore(reviewed, store.Read(reviewed.RootPath));

  /// <summary>
  /// After eviction the child must be gone and the member value must still have type 7. Its bytes
  /// must be even in length and end with four zero bytes. They are decoded as little-endian UTF-16
  /// that throws on invalid bytes. For example, "A\0B\0\0" splits into A, B and two empty entries,
  /// and none may equal the endpoint GUID, ignoring case.
  /// </summary>
  internal static void RequireAfter(
  ForeignProviderEndpointState reviewed, IForeignPrivateStore store)
  {
    var final = store.Read(reviewed.RootPath);
    Evidence.Require(final.Exists
      && !final.Children.ContainsKey(reviewed.ChildName),
      "Evicted provider target child reappeared");
    var value = final.Values.GetValueOrDefault(reviewed.MemberName)
      ?? throw new IOException("Provider membership disappeared");
    Evidence.Require(value.Type == 7, "Provider membership type changed");
    var bytes = Convert.FromBase64String(value.Bytes);
    Evidence.Require(bytes.Length >= 4 && bytes.Length % 2 == 0
      && bytes[^1] == 0 && bytes[^2] == 0 && bytes[^3] == 0 && bytes[^4] == 0,
      "Malformed provider membership");
    var members = new UnicodeEncoding(false, false, true)
      .GetString(bytes).Split('\0');
    Evidence.Require(!members.Any(n => n.Equals(
      Core.GuidOf(reviewed.Endpoint), StringComparison.OrdinalIgnoreCase)),
      "Evicted provider target membership reappeared");
  }

  /// <summary>
  /// Runs in a fixed order: a recheck, then journal records, then the member write and its
  /// readback, then a journal record, the child deletion and a final check. Each change is recorded
  /// before it is made, so a failure part way leaves a journal that shows how far it got.
  /// </summary>
  internal static void Apply(
  ForeignProviderEndpointState bound,
  IForeignPrivateStore store,
  Action<string, object?> record)
  {
    RequireBefore(bound, store);
    record("PrivateWriteAhead", bound);
    record("MemberWriteIntent", new
    {
      Root = bound.RootPath,
      Name = bound.MemberName,
      Old = bound.Before.Values[bound.MemberName],
      New = bound.After.Values[bound.MemberName]
    });
    // Passes both the old and new values, so the store receives the value that the write is
    // expected to replace.
    store.SetMember(
      bound.RootPath,
      bound.MemberName,
      bound.Before.Values[bound.MemberName],
      bound.After.Values[bound.MemberName]);
    var member = store.Read(bound.RootPath);
    // The readback also requires the child to be unchanged, because the child must still exist
    // exactly as reviewed until its own deletion step.
    Evidence.Require(
      member.Values.GetValueOrDefault(bound.MemberName)
      == bound.After.Values[bound.MemberName]
      && ForeignPrivateEviction.Exact(
        member.Children.GetValueOrDefault(bound.ChildName) ?? Evidence.Empty,
        bound.Before.Children[bound.ChildName]),
      "Owned provider write readback differs");
    record("MemberWritten", member);
    record("ChildDeleteIntent", new
    {
      Root = bound.RootPath,
      bound.ChildName,
      Old = bound.Before.Children[bound.ChildName],
      New = Evidence.Empty
    });
    store.SetChild(
      bound.RootPath,
      bound.ChildName,
      bound.Before.Children[bound.ChildName],
      Evidence.Empty);
    RequireAfter(bound, store);
    record("ChildDeleted", store.Read(bound.RootPath));
  }

  /// <summary>
  /// Reloads the single write-ahead record from the resource journal; Single throws when there are
  /// none or several. The record must carry this plan's id, hash and endpoint. Its operands must
  /// match the plan's reviewed eviction field by field, including an exact match of the before
  /// child.
  /// </summary>
  internal static (ForeignProviderEndpointState Bound, FilePin File)
  ReadRecorded(Review review, string directory)
  {
    var path = Directory.EnumerateFiles(
      Path.Combine(directory, "resource-journal"), "*-PrivateWriteAhead.json")
      .Single();
    var envelope = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
    Evidence.Require(envelope["Id"]?.GetValue<string>() == review.Plan.Id
      && envelope["PlanHash"]?.GetValue<string>() == review.PlanHash
      && envelope["Endpoint"]?.GetValue<string>() == review.Plan.Endpoint,
      "Private write-ahead operation identity differs");
    var recorded = System.Text.Json.JsonSerializer.Deserialize<
      ForeignProviderEndpointState>(
      envelope["Result"]!.ToJsonString())!;
    var authority = review.Plan.ProviderEviction
      ?? throw new IOException("Private write-ahead has no reviewed authority");
    ForeignPrivateProviders.Verify(recorded);
    Evidence.Require(
      recorded.Adapter == authority.Adapter
      && recorded.Endpoint == authority.Endpoint
      && recorded.RootPath == authority.RootPath
      && recorded.ChildName == authority.ChildName
      && recorded.MemberName == authority.MemberName
      && ForeignPrivateEviction.Exact(
        recorded.Before.Children[recorded.ChildName],
        authority.Before.Children[authority.ChildName]),
      "Recorded private operands exceeded reviewed target authority");
    // The file hash is taken at read time, so the returned pin identifies the exact journal
    // content that was checked.
    return (recorded, new FilePin(path, Evidence.FileHash(path)));
  }
}

internal record ForeignProcessingObservation(
ForeignAttachment[] Attachments,
bool Unresolved)
{
  /// <summary>
  /// Counts only resolved foreign attachments; unresolved slots do not make this true.
  /// </summary>
  internal bool Present => Attachments.Length != 0;
}

static class ForeignProcessing
{
  /// <summary>
  /// Classifies each attachment slot value. Empty values, the all-zero GUID, the candidate class,
  /// and driver-declared or system effects are skipped. Non-GUID text, an unknown or unregistered
  /// effect, or a binary hash not 64 characters long marks the result unresolved. Anything else
  /// becomes a foreign attachment carrying its hash.
  /// </summary>
  internal static ForeignProcessingObservation Observe(
  ContractState state,
  string? apoClass = null)
  {
    apoClass ??= CandidateProfile.ClassOf(state.Snapshot);
    var fx = state.Snapshot.Fx;
    var values = fx.Values.Keys.Where(ForeignDisplacement.Attachment)
      .Select(slot => (slot, value: RegistryState.Text(fx, slot))).ToList();
    var candidateAPO = values.Any(a => string.Equals(
      a.value, apoClass, StringComparison.OrdinalIgnoreCase));
    // When a slot holds the candidate class, the current child is added as one more value, so
    // processing reached through the candidate is classified too.
    if (candidateAPO)
      values.Add(("{10c42b04-4722-4c8a-9d21-4b4e34420001},3",
        CandidateProfile.CurrentChild(state.Snapshot)));
    var attachments = new List<ForeignAttachment>();
    // Starts as unresolved when a candidate is attached and the child value name exists, but the
    // child is not a GUID or is itself a candidate.
    var unresolved = candidateAPO
      && fx.Values.ContainsKey("{10c42b04-4722-4c8a-9d21-4b4e34420001},3")
      && (!Guid.TryParse(CandidateProfile.CurrentChild(state.Snapshot), out var g)
        || CandidateProfile.IsCandidate(g.ToString("B")));
    foreach (var (slot, value) in values)
    {
      if (string.IsNullOrEmpty(value)) continue;
      if (Guid.TryParse(value, out var parsed) && parsed == Guid.Empty) continue;
      if (string.Equals(value, apoClass, StringComparison.OrdinalIgnoreCase)) continue;
      if (!Guid.TryParse(value, out _)) { unresolved = true; continue; }
      // With no Technical data the effect is null, so the slot is unresolved. SingleOrDefault
      // throws if two effects share the same Clsid.
      var effect = state.Technical?.Effects.SingleOrDefault(
        e => e.Clsid.Equals(value, StringComparison.OrdinalIgnoreCase));
      // Windows device effects and internal compositions are ordinary native
      // references, not registered audio-processing implementations.
      if (effect is not null
      && (effect.DriverDeclared || effect.SystemEffect))
        continue;
      if (effect is null || !effect.Registered
      || effect.BinaryHash is not { Length: 64 })
      {
        unresolved = true;
        continue;
      }
      attachments.Add(new(slot, value, effect.BinaryHash));
    }
    return new(attachments.ToArray(), unresolved);
  }

  /// <summary>
  /// Ordinary integration needs both conditions: no resolved foreign attachment and no unresolved
  /// slot. Otherwise it throws, with a message saying which explicit acceptance is needed.
  /// </summary>
  internal static void RequireOrdinaryIntegration(ContractState state)
  {
    var observation = Observe(state);
    Evidence.Require(!observation.Present,
      "Current foreign processing requires explicit Replace / Take Control " +
      "acceptance; ordinary Integrate cannot retain or overwrite it");
    Evidence.Require(!observation.Unresolved,
      "Current processing attachment provenance is unresolved; ordinary " +
      "Integrate cannot assume native/free state");
  }
}
