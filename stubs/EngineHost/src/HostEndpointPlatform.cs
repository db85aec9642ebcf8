/*
 * Stand-in for the engine's Windows endpoint platform of one action (WindowsPlatform): it reads the endpoint's current
 * state from the host machine, cycles the device through the policy-config visibility call (here: the host's device
 * state), applies and rolls back the reviewed registry edits on the host's hive with the same compare-and-set and
 * journal records, opens the endpoint for capture through the host's audio engine, and creates and retires the
 * endpoint's reference resource as files under the host directory.
 */
using System.Text.Json;
using V40;

namespace NorreVio.EngineHost;

internal sealed class HostEndpointPlatform : IEndpointPlatform
{
    readonly InMemoryEngineHost host;
    readonly string endpoint;
    readonly bool protectedMode;
    readonly Dictionary<string, ResourceAuthority> created = new(StringComparer.OrdinalIgnoreCase);
    ResourceJournal? resourceJournal, priorRollbackJournal;
    Plan? activePlan;
    Review? activeReview;
    bool preflighted;

    internal HostEndpointPlatform(InMemoryEngineHost host, string endpoint, bool protectedMode)
    {
        this.host = host; this.endpoint = endpoint; this.protectedMode = protectedMode;
        Source = host.Attach(endpoint);
    }

    public SourceAccounting Source { get; }

    HostMachine Machine => host.Machine;
    IEndpointPlatform Self => this;

    void Protected() => Evidence.Require(protectedMode, "Read-only adapter cannot mutate");
    public void RequireExecutionAuthority() => Protected();

    public void BeginOperation(Review review, string directory)
    {
        activePlan = review.Plan; activeReview = review; resourceJournal = new(review, directory, null);
        if (review.Plan.Mutation.Quiescent)
            resourceJournal.Record("QuiescentWriteAhead", new { review.Plan.Id, review.PlanHash, review.Plan.Endpoint, review.Plan.Kind, review.Plan.Before,
                review.Plan.External, review.Plan.Contract, review.Plan.Mutation, review.Plan.Pins,
                rule = "Exact prior reviewed edits only; no ownership commit or mutation replay", review.Plan.Mutation.Resources });
    }

    public void BindRecoveryReview(Review review)
    {
        Planner.VerifyContinuation(review); activePlan = review.Plan;
        Evidence.Require(review.Plan.Endpoint == endpoint, "Recovery operand scope differs");
    }

    public void BeginPrecommitRestoration(Review review, string failedDirectory, string directory)
    {
        BeginOperation(review, directory); priorRollbackJournal = new(review, failedDirectory, null);
    }

    public void AdmitPrecommitResources(Review review, ResourceAuthority[] resources)
    {
        Evidence.Require(review.Plan.Endpoint == endpoint, "Uncommitted resource endpoint differs");
        foreach (var resource in resources)
        {
            Evidence.Require(review.Plan.Mutation.Resources.Any(e => e.Action == "Create" && e.Path == resource.Path && e.Before == null) &&
                resource.CreationReceipt != null && resource.CreatorOperation == review.Plan.Id, "Uncommitted resource cannot become borrowed or owned");
            Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(resource.CreationReceipt, review.Plan.Endpoint, review.Plan.Id)) == Evidence.Serialize(resource),
                "Uncommitted resource receipt differs");
            created[resource.Path] = resource;
        }
    }

    internal void AdmitRecoveryResources(OperationRecoveryAuthority authority)
    {
        Evidence.Require(authority.Endpoint == endpoint, "Recovery resource endpoint differs");
        foreach (var resource in authority.Created)
        {
            Evidence.Require(resource.Path == host.ReferencePathOf(authority.Endpoint) && resource.CreationReceipt != null &&
                resource.CreatorOperation == authority.OriginalOperation, "Recovery cannot borrow or transfer resource authority");
            Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(resource.CreationReceipt, authority.Endpoint, authority.OriginalOperation)) == Evidence.Serialize(resource),
                "Recovery resource descriptor differs from durable result");
            created[resource.Path] = resource;
        }
    }

    public CurrentState Read(string id) => host.ReadState(id, false, created.Values, activePlan);

    public CurrentState ReadAbsent(string id)
    {
        var state = host.ReadState(id, true, created.Values, activePlan);
        Evidence.Require(ForgetAbsentEndpoint.Absent(state.Contract.Device), "Exact endpoint is present; Forget does not apply");
        return state;
    }

    public bool Preflight(ActivationStrategy strategy, out string reason)
    {
        preflighted = false;
        try
        {
            Evidence.Require(strategy.Qualification == host.Qualification(strategy.Endpoint) && strategy.PreserveDefaultRoles,
                "Reviewed activation qualification/default-role policy differs from exact inputs");
            Evidence.Require(strategy.Endpoint == endpoint, "Reviewed activation endpoint differs from exact current inputs");
            Evidence.Require(strategy.Mechanism == "IPolicyConfig.SetEndpointVisibility", "Unsupported activation mechanism");
            Machine.Use(() => Machine.RequireDevice(endpoint));
            reason = "Current activation interface available; execution and native postconditions remain required";
            preflighted = true;
            return true;
        }
        catch (Exception x) when (x is IOException or InvalidOperationException)
        {
            reason = "Activation prerequisite unavailable: " + x.GetType().Name + " (0x" + x.HResult.ToString("X8") + "): " + x.Message;
            return false;
        }
    }

    /// <summary>IPolicyConfig::SetEndpointVisibility: disables or enables the device; HRESULT E_NOTFOUND for a device that is gone.</summary>
    public int Visibility(string id, bool enabled)
    {
        Protected();
        Evidence.Require(id == endpoint && preflighted, "No preflight policy/target authority");
        var result = Machine.Use(() =>
        {
            var device = Machine.Device(id);
            if (device is null || device.State is 4 or 8) return unchecked((int)0x80070490);
            Machine.SetState(id, enabled ? EndpointState.Active : EndpointState.Disabled);
            return 0;
        });
        host.Poll();
        return result;
    }

    public int State(string id) => Machine.Use(() => Machine.RequireDevice(id).State);

    public void Observe(string id, int expected, TimeSpan timeout)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed < timeout) { if (State(id) == expected) return; Thread.Sleep(10); }
        throw new IOException("Exact endpoint state not observed: " + expected);
    }

    public CurrentState ReadDisabled(Plan plan)
    {
        Evidence.Require(State(plan.Endpoint) == EndpointState.Disabled, "Exact disabled MMDevice disappeared");
        var now = host.ReadState(plan.Endpoint, true, created.Values, activePlan);
        var device = plan.Before.Contract.Device.DeepClone().AsObject(); device["state"] = EndpointState.Disabled;
        var snapshot = plan.Before.Contract.Snapshot with
        {
            Fx = now.Contract.Snapshot.Fx, Config = now.Contract.Snapshot.Config, Com = now.Contract.Snapshot.Com, Apo = now.Contract.Snapshot.Apo,
            DllHash = now.Contract.Snapshot.DllHash, CandidateClass = now.Contract.Snapshot.CandidateClass,
        };
        var shared = CandidateClassMigration.RetainedShared(plan.Before.Owner,
            host.ObserveShared(snapshot.Com, snapshot.Apo, plan.Before.Shared.Consumers));
        return plan.Before with
        {
            Owner = now.Owner, Resources = Self.Resources(plan.Endpoint), Shared = shared, SourceContinuity = Source.Continuity,
            TargetDefaultRoles = now.TargetDefaultRoles, DefaultBindings = now.DefaultBindings,
            Contract = plan.Before.Contract with { Device = device, Snapshot = snapshot, Properties = now.Contract.Properties },
        };
    }

    public void Apply(Plan p, Action<string> phase)
    {
        Protected(); Self.ValidateClassMigration(p); Self.ValidatePrivate(p, true);
        if (p.Mutation.Quiescent) QuiescentRollback.RequireMutation(p, State(p.Endpoint));
        var journal = resourceJournal ?? throw new IOException("Durable operation resource journal required");
        foreach (var resource in p.Mutation.Resources.Where(r => r.Action == "Create"))
        {
            phase("ResourceCreateRequested"); created[resource.Path] = CreateResource(journal, p, resource); phase("ResourceCreated");
        }
        foreach (var edit in p.Mutation.Trees)
        {
            Machine.Use(() =>
            {
                Evidence.Require(RegistryState.Equal(Machine.Registry.Read(edit.Path), edit.Before), "Immediate config CAS failed");
                journal.RegistryIntent(edit); phase("ConfigWriteRequested");
                Machine.Registry.WriteTree(edit.Path, edit.After); Machine.Wrote(edit.Path);
                journal.RegistryResult(edit, Machine.Registry.Read(edit.Path)); phase("ConfigWritten");
            });
            host.Poll();
        }
        foreach (var edit in p.Mutation.Values)
        {
            Machine.Use(() =>
            {
                var createdByPlan = !Machine.Registry.Exists(edit.Path);
                if (createdByPlan) journal.Record("RegistryKeyCreateIntent", new { edit });
                Machine.Registry.CreateKey(edit.Path);
                if (createdByPlan) journal.Record("RegistryKeyCreated", new { edit, before = Machine.Registry.Read(edit.Path) });
                Evidence.Require(Machine.Registry.Get(edit.Path, edit.Name) == edit.Before, "Immediate value CAS failed: " + edit.Name);
                journal.RegistryIntent(edit); phase("ValueWriteRequested");
                Machine.Registry.Set(edit.Path, edit.Name, edit.After); Machine.Wrote(edit.Path);
                journal.RegistryResult(edit, Machine.Registry.Read(edit.Path)); phase("ValueWritten");
            });
            host.Poll();
        }
        if (CreatedRegistryKeys.RetiresFx(p)) DeleteCreatedKey(Structural.Fx(p.Endpoint), p.Before.Contract.Snapshot.Fx.Security, journal, phase, "Remove");
    }

    void DeleteCreatedKey(string path, string? expectedSecurity, ResourceJournal journal, Action<string> phase, string kind)
    {
        Machine.Use(() =>
        {
            var before = Machine.Registry.Read(path);
            if (!before.Exists) return;
            Evidence.Require(expectedSecurity != null && before.Security == expectedSecurity, kind + " created-key deletion CAS failed: security differs from the recorded creation security");
            if (before.Values.Count != 0 || before.Children.Count != 0)
            {
                journal.Record(kind + "KeyRetained", new { path, before, reason = "Content NorreVio did not write is present; key kept" }); phase(kind + "KeyRetained"); return;
            }
            journal.Record(kind + "KeyDeleteIntent", new { path, before }); phase(kind + "KeyDeleteRequested");
            var deleted = Machine.Registry.DeleteEmpty(path, expectedSecurity!); Machine.Wrote(path);
            var afterKey = Machine.Registry.Read(path);
            journal.Record(kind + (deleted ? "KeyDeleteResult" : "KeyRetained"), new { path, before = afterKey, reason = deleted ? null : "Content NorreVio did not write appeared before deletion; key kept" });
            if (!deleted) { phase(kind + "KeyRetained"); return; }
            Evidence.Require(!afterKey.Exists, kind + " created-key deletion readback differs"); phase(kind + "KeyDeleted");
        });
        host.Poll();
    }

    public void Rollback(Plan plan, Action<string> phase)
    {
        Self.ValidateClassMigration(plan); Protected();
        var journal = resourceJournal ?? throw new IOException("Durable rollback journal required");
        Evidence.Require(!Source.Notices.Any(n => n.Endpoint == plan.Endpoint && n.Kind is NoticeKind.Removed),
            "Endpoint/source coverage lost; automatic rollback requires reviewed Recovery");
        var recordedJournal = priorRollbackJournal ?? journal;
        bool priorFailedOpen = QuiescentRollback.AfterFailedOpen(Path.GetDirectoryName(recordedJournal.DirectoryPath)!);
        var disabled = ReadDisabled(plan);
        QuiescentRollback.ValidateUntouched(plan, disabled, 2, recordedJournal.DirectoryPath, priorFailedOpen);
        const string enhancement = "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";
        var fxPath = Structural.Fx(plan.Endpoint);
        Machine.Use(() =>
        {
            foreach (var requiredId in TechnicalStrategies.RequiredBinaryIds(plan))
            {
                var effect = plan.Before.Contract.Technical?.Effects.SingleOrDefault(x => x.Clsid.Equals(requiredId, StringComparison.OrdinalIgnoreCase));
                var expectedHash = effect?.BinaryHash ?? throw new IOException("Reviewed old child/foreign APO has no exact binary authority");
                var binary = WindowsPlatform.InprocPath(Machine.Registry.Read(@"SOFTWARE\Classes\CLSID\" + requiredId)) ?? throw new IOException("Referenced old child/foreign APO registration disappeared");
                Evidence.Require(File.Exists(binary) && Evidence.FileHash(binary).Equals(expectedHash, StringComparison.OrdinalIgnoreCase),
                    "Referenced old child/foreign APO registration or binary changed during quiescence");
            }
            foreach (var v in plan.Mutation.Values)
            {
                var now = Machine.Registry.Get(v.Path, v.Name);
                if (!priorFailedOpen || !QuiescentRollback.EnhancementFallback(plan, v.Path, v.Name, now)) QuiescentRollback.Restore(now, v.Before, v.After);
            }
            foreach (var e in plan.Mutation.Trees)
            {
                var now = Machine.Registry.Read(e.Path);
                if (!RegistryState.Equal(now, e.Before)) QuiescentRollback.Restore(now, e.Before, recordedJournal.RecordedTreeAfter(e));
            }
        });
        foreach (var resource in plan.Mutation.Resources.Where(r => r.Action == "Create"))
            if (created.ContainsKey(resource.Path) || !journal.NoWriteIntents || File.Exists(resource.Path))
                if (!created.TryGetValue(resource.Path, out var owned) || owned.CreatorOperation != plan.Id || !disabled.Resources.Any(r => Evidence.Serialize(r) == Evidence.Serialize(owned)))
                    throw new IOException("Created resource has no exact current operation responsibility; separate Recovery required");
        bool retainCreatedFxKey = false;
        if (CreatedRegistryKeys.CreatesFx(plan))
            Machine.Use(() =>
            {
                var now = Machine.Registry.Read(fxPath);
                if (priorFailedOpen && QuiescentRollback.EnhancementFallback(plan, fxPath, enhancement, now.Values.GetValueOrDefault(enhancement)))
                    now = now with { Values = new(now.Values.Where(v => v.Key != enhancement).ToDictionary(v => v.Key, v => v.Value), StringComparer.OrdinalIgnoreCase) };
                retainCreatedFxKey = now.Exists && !CreatedRegistryKeys.OnlyOwnContent(plan, now);
            });
        foreach (var edit in Enumerable.Reverse(plan.Mutation.Values))
        {
            Machine.Use(() =>
            {
                Machine.Registry.CreateKey(edit.Path);
                var now = Machine.Registry.Get(edit.Path, edit.Name);
                var fallback = priorFailedOpen && QuiescentRollback.EnhancementFallback(plan, edit.Path, edit.Name, now) && edit.Before != now;
                if (!fallback && !QuiescentRollback.Restore(now, edit.Before, edit.After)) return;
                journal.Record("RollbackValueIntent", edit); phase("RollbackValueRequested");
                Evidence.Require(Machine.Registry.Get(edit.Path, edit.Name) == (fallback ? now : edit.After), "Rollback immediate value CAS failed");
                Machine.Registry.Set(edit.Path, edit.Name, edit.Before); Machine.Wrote(edit.Path);
                var afterRollback = Machine.Registry.Get(edit.Path, edit.Name);
                journal.Record("RollbackValueResult", new { edit, before = afterRollback });
                Evidence.Require(afterRollback == edit.Before, "Rollback value readback differs"); phase("RollbackValueRestored");
            });
            host.Poll();
        }
        if (priorFailedOpen && !CreatedRegistryKeys.CreatesFx(plan) && !plan.Mutation.Values.Any(e => e.Path == fxPath && e.Name == enhancement))
            Machine.Use(() =>
            {
                Machine.Registry.CreateKey(fxPath);
                var now = Machine.Registry.Get(fxPath, enhancement);
                var before = plan.Before.Contract.Snapshot.Fx.Values.GetValueOrDefault(enhancement);
                if (!QuiescentRollback.EnhancementFallback(plan, fxPath, enhancement, now) || before == now) return;
                var edit = new ValueEdit(fxPath, enhancement, before, now);
                journal.Record("RollbackEnhancementFallbackIntent", edit); phase("RollbackEnhancementFallbackRequested");
                Machine.Registry.Set(fxPath, enhancement, before); Machine.Wrote(fxPath);
                var after = Machine.Registry.Get(fxPath, enhancement);
                journal.Record("RollbackEnhancementFallbackResult", new { edit, before = after });
                Evidence.Require(after == before, "Enhancement switch readback differs"); phase("RollbackEnhancementFallbackRestored");
            });
        foreach (var edit in Enumerable.Reverse(plan.Mutation.Trees))
        {
            Machine.Use(() =>
            {
                var now = Machine.Registry.Read(edit.Path);
                if (RegistryState.Equal(now, edit.Before)) return;
                var recorded = recordedJournal.RecordedTreeAfter(edit);
                if (!QuiescentRollback.Restore(now, edit.Before, recorded)) return;
                journal.Record("RollbackTreeIntent", edit); phase("RollbackTreeRequested");
                Evidence.Require(RegistryState.Equal(Machine.Registry.Read(edit.Path), recorded), "Rollback immediate tree CAS failed");
                Machine.Registry.WriteTree(edit.Path, edit.Before); Machine.Wrote(edit.Path);
                var after = Machine.Registry.Read(edit.Path);
                journal.Record("RollbackTreeResult", new { edit, before = after });
                Evidence.Require(RegistryState.Equal(after, edit.Before), "Rollback tree readback differs"); phase("RollbackTreeRestored");
            });
            host.Poll();
        }
        if (CreatedRegistryKeys.CreatesFx(plan))
        {
            if (retainCreatedFxKey)
            {
                journal.Record("RollbackKeyRetained", new { path = fxPath, before = Machine.Use(() => Machine.Registry.Read(fxPath)),
                    reason = "Content NorreVio did not write is present; key kept with NorreVio values restored" });
                phase("RollbackKeyRetained");
            }
            else DeleteCreatedKey(fxPath, CreatedRegistryKeys.RecordedFxSecurity(recordedJournal.DirectoryPath, plan), journal, phase, "Rollback");
        }
        foreach (var resource in plan.Mutation.Resources.Where(r => r.Action == "Create" && created.ContainsKey(r.Path)))
        {
            if (!created.TryGetValue(resource.Path, out var authority) || authority.CreatorOperation != plan.Id)
                throw new IOException("Created resource has no exact operation authority; separate Recovery required");
            phase("RollbackResourceRetirementRequested"); RetireResource(journal, authority, null); created.Remove(resource.Path); phase("RollbackResourceRetired");
        }
    }

    public void RetireResources(Plan p, Action<string> phase, ReconstructedResourceRetirement? recovery = null)
    {
        Protected();
        foreach (var resource in p.Mutation.Resources.Where(r => r.Action == "Retire"))
        {
            Evidence.Require(resourceJournal != null, "Durable retirement journal required");
            phase("RetirementRequested");
            RetireResource(resourceJournal!, resource.Before, recovery?.Covers(p, resource.Before) == true ? recovery : null);
            created.Remove(resource.Path); phase("Retired");
        }
    }

    public void CommitResources(Plan plan) { }

    public ResourceAuthority[] Resources(string id) => host.ObserveResources(id, created.Values, false);

    /// <summary>Opens the endpoint for shared capture through the host's audio engine: the device must be active and every processing object its FxProperties attach must be registered with an existing binary.</summary>
    public CaptureOpen OpenCapture(string id) => Machine.Use(() =>
    {
        var device = Machine.Device(id);
        if (device is null || device.State != EndpointState.Active)
            return new CaptureOpen(CaptureOpenOutcome.Failed, unchecked((int)0x88890004), "COMException: The audio endpoint device has been unplugged, or reconfigured");
        var fx = Machine.Registry.Read(Structural.Fx(id));
        foreach (var slot in fx.Values.Keys.Where(ForeignDisplacement.Attachment))
        {
            var clsid = RegistryState.Text(fx, slot);
            if (clsid is null || !Guid.TryParse(clsid, out var guid) || guid == Guid.Empty) continue;
            var binary = WindowsPlatform.InprocPath(Machine.Registry.Read(@"SOFTWARE\Classes\CLSID\" + clsid));
            if (!Machine.Registry.Exists(@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\" + clsid) || binary is null || !File.Exists(binary))
                return new CaptureOpen(CaptureOpenOutcome.Failed, unchecked((int)0x80040154), "COMException: Class not registered: " + clsid);
        }
        return new CaptureOpen(CaptureOpenOutcome.Opened, 0, $"Shared DEFAULT capture opened: IeeeFloat {device.SampleRate} Hz 32 bit {device.Channels} ch");
    });

    public void RecordOpenFailure(OpenFailure failure) => OpenFailures.Write(host.StateDirectory, failure);

    /// <summary>Copies the payload to the reference path with the engine's journal records and returns its creation authority.</summary>
    ResourceAuthority CreateResource(ResourceJournal journal, Plan plan, ResourceEdit edit)
    {
        Evidence.Require(edit.Action == "Create" && edit.Before is null && edit.Payload is not null, "Creation needs exact absent-resource intent");
        Evidence.Require(Evidence.FileHash(edit.Payload!.Path) == edit.Payload.Sha256, "IPC payload pin changed");
        var observations = new List<DirectoryObservation>();
        for (var directory = Path.GetDirectoryName(edit.Path); directory is not null; directory = Path.GetDirectoryName(directory))
        {
            var exists = Directory.Exists(directory);
            observations.Add(new DirectoryObservation(directory, exists, exists ? host.Identity(directory) : null, "Before"));
            if (exists) break;
        }
        var review = activeReview ?? throw new IOException("Durable operation resource journal required");
        var intent = new ResourceIntent(plan.Id, review.PlanHash, Evidence.Digest(review), plan.Endpoint, edit.Path, "PersistentSampleIpc",
            ProvenanceKind.Created, File.Exists(edit.Path), edit.Payload, "Fixture inherited ACL", [.. observations], DateTime.UtcNow);
        journal.Record("CreateIntent", intent);
        Evidence.Require(!intent.PriorExists, "Created-resource path already exists; intent is not ownership");
        try
        {
            var missing = new Stack<string>();
            for (var d = Path.GetDirectoryName(edit.Path); d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) missing.Push(d);
            var createdDirectories = new List<string>(); var directories = new List<DirectoryObservation>();
            while (missing.TryPop(out var directory))
            {
                Directory.CreateDirectory(directory); createdDirectories.Add(directory);
                var observation = new DirectoryObservation(directory, false, host.Identity(directory), "Created");
                directories.Add(observation); journal.Record("DirectoryResult", observation);
            }
            File.Copy(edit.Payload.Path, edit.Path, false);
            var identity = host.Identity(edit.Path); var length = new FileInfo(edit.Path).Length; var hash = IpcResources.StableHash(edit.Path);
            journal.Record("FileCopied", new { path = edit.Path, identity, length, hash, payload = edit.Payload });
            journal.Record("SecurityEstablished", new { path = edit.Path, descriptor = HostRegistry.HostSecurity, grantNative = false });
            var authority = new ResourceAuthority(edit.Path, ProvenanceKind.Created, hash, length, null!, [.. createdDirectories], identity) { CreatorOperation = plan.Id };
            var creation = new ResourceCreationResult(plan.Id, review.PlanHash, plan.Endpoint, authority, [.. directories], HostRegistry.HostSecurity, DateTime.UtcNow, "RECORDED_CREATION", null!);
            var receiptPath = Path.Combine(journal.DirectoryPath, $"created-{Evidence.Digest(edit.Path)}.json");
            Evidence.Save(receiptPath, creation);
            journal.Record("CreationAuthorityPersisted", new { Path = receiptPath, Sha256 = Evidence.FileHash(receiptPath) });
            return authority with { CreationReceipt = new FilePin(receiptPath, Evidence.FileHash(receiptPath)) };
        }
        catch (Exception error)
        {
            journal.Record("CreateIncomplete", new { Path = edit.Path, Error = error.ToString(), Exists = File.Exists(edit.Path), Retained = false });
            throw;
        }
    }

    /// <summary>Deletes a created reference file that still has its recorded identity and body, then its created directories once empty.</summary>
    void RetireResource(ResourceJournal journal, ResourceAuthority resource, ReconstructedResourceRetirement? recovery)
    {
        if (recovery is not null)
        {
            Evidence.Require(recovery.Covers(activePlan!, resource), "Reconstructed retirement is outside this operation journal");
            recovery.RequireRetirement(resource); journal.Record("ReconstructedRecoveryAuthority", recovery);
        }
        journal.Record("RetireIntent", resource);
        try
        {
            Evidence.Require(resource.Provenance == ProvenanceKind.Created, "Borrowed IPC must be retained");
            if (recovery is null && resource.CreationReceipt is { } receipt)
            {
                Evidence.Require(Evidence.FileHash(receipt.Path) == receipt.Sha256, "Creation receipt changed before retirement");
                var creation = Evidence.Read<ResourceCreationResult>(receipt.Path);
                Evidence.Require(creation.Authority.Path == resource.Path && creation.Authority.StableHash == resource.StableHash &&
                    creation.Authority.FileIdentity == resource.FileIdentity && creation.Operation == resource.CreatorOperation, "Retirement creation authority differs");
            }
            Evidence.Require(File.Exists(resource.Path), "Native/resource handle not released; retain exact retirement obligation");
            Evidence.Require(resource.FileIdentity == null || host.Identity(resource.Path) == resource.FileIdentity, "Created file identity changed; no deletion");
            Evidence.Require(new FileInfo(resource.Path).Length == resource.Length && IpcResources.StableHash(resource.Path) == resource.StableHash, "IPC ownership/body changed; no deletion");
            File.Delete(resource.Path); host.Forget(resource.Path);
            journal.Record("FileRetired", new { resource.Path, resource.FileIdentity });
            foreach (var directory in (resource.CreatedDirectories ?? []).Reverse())
            {
                var full = Path.GetFullPath(directory);
                if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) { Directory.Delete(full); host.Forget(full); journal.Record("DirectoryRetired", new { full }); }
            }
            journal.Record("Retired", new { resource.Path, Absent = !File.Exists(resource.Path) });
        }
        catch (Exception error)
        {
            journal.Record("RetirementIncomplete", new { resource.Path, Exists = File.Exists(resource.Path), Error = error.ToString(),
                Recovery = "Retain exact created-resource obligation; no replay/global fallback" });
            throw;
        }
    }

    public void Dispose() => host.Detach(Source);
}
