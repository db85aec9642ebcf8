/*
 * Keeps per-profile slot configuration, the asset health results that make variants playable, and
 * selection cycles, all guarded by one lock, and turns playback requests into launched operations
 * or rejections. Configure records a slot, retires variants whose asset changed and promotes
 * matching authoring health into live health stamped with the new membership id; RemoveSlot,
 * RemoveProfile and ForgetAuthoringAsset prune the same maps. CaptureValidation stamps a request
 * with the current membership and a fresh sequence, and IsCurrentHealth later accepts a result
 * only while it is still the stored instance for that membership. Create checks policy,
 * configuration and health, reserves a variant from the slot's cycle and launches an operation.
 * Events go to one unbounded channel that ObserveAsync drains.
 */
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioPreview, IAudioSampleListening, IAudioSourceImporter,
	IManagedAudioCompressor, IAudioWaveform
{
	private readonly IAssetDecoder decoder;
	private readonly IPcmConsumer consumer;
	private readonly IPcmOutput output;
	private readonly IAdmittedPcmOutput admittedOutput;
	private readonly Random random;
	private readonly PcmProcessor processor;
	private readonly IPcmConsumer monitoring;
	private readonly Dictionary<Guid, MonitoringOperation> localOutputs = [];
	/// <summary>
	/// The shown methods touch the slot, cycle, asset and health maps only while holding this lock;
	/// Monitor locks are reentrant, which lets RemoveProfile call RemoveSlot while already holding
	/// it.
	/// </summary>
	private readonly object gate = new();
	private readonly TimeProvider timeProvider = TimeProvider.System;
	/// <summary>
	/// Rebuilt cycles carry LastStarted over from the cycle they replace.
	/// </summary>
	private readonly Dictionary<(Guid Profile, Guid Slot), SelectionCycle> cycles = [];
	private readonly Dictionary<(Guid Profile, Guid Slot), SlotDocument> slots = [];
	/// <summary>
	/// One ConfiguredAsset per profile and variant; its Id is the membership id that health results
	/// must carry, and its ValidationSequence numbers each validation taken against it.
	/// </summary>
	private readonly Dictionary<(Guid Profile, Guid Variant), ConfiguredAsset> currentAssets = [];
	/// <summary>
	/// Live results; only a Good entry here makes a variant a gameplay candidate in Create.
	/// </summary>
	private readonly Dictionary<(Guid Profile, Guid Variant, AssetReference Asset), AssetHealth> health = [];
	/// <summary>
	/// Results for assets not yet configured; Configure moves a matching entry into health when the
	/// variant gets a ConfiguredAsset.
	/// </summary>
	private readonly Dictionary<(Guid Profile, Guid Variant, AssetReference Asset), AssetHealth> authoringHealth = [];
	/// <summary>
	/// With synchronous continuations off, a reader awaiting WaitToReadAsync resumes asynchronously
	/// instead of running inline inside the writer's TryWrite.
	/// </summary>
	private readonly Channel<PlaybackEvent> events = Channel.CreateUnbounded<PlaybackEvent>(
		new UnboundedChannelOptions { AllowSynchronousContinuations = false });
	private readonly HashSet<Operation> operations = [];
	private long operationSequence;
	private readonly ExternalAudioImporter sourceImporter = new();
	private readonly ExternalAudioImporter compressingImporter = new() { CompressToOpus = true };
	public TimeSpan ListenerAbsenceGrace { get; set; } = TimeSpan.FromMilliseconds(500);
	public ILocalAudioRenderer? PreviewRenderer { private get; init; }
	public IPreviewOperation CreatePreview(PreviewRequest request, Task predecessorRetired, Action<PreviewState> changed)
		=> new PreviewOperation(this, request, predecessorRetired, changed);
	/// <summary>
	/// The id is formatted with "N", 32 hex digits without hyphens; the generated signal is mono at
	/// 48000 Hz, and a missing renderer throws before anything starts.
	/// </summary>
	public ILocalRenderPlayback StartSampleListening(Guid id, LocalOutputPreference output)
		=> (PreviewRenderer ?? throw ExceptionPresentation.Attach(new InvalidOperationException("Local listening renderer is unavailable."),
			PresentationText.Text("Microphones.Sample.Local.Unavailable",
				"Local listening renderer is unavailable.")))
			.Start(id.ToString("N"), new ProcessedPcm("Try Sample", 48000, 1, TrySampleSignal.Generate()), output);
	public PlaybackTraceCapture? PlaybackTrace { get; set; }
	/// <summary>
	/// Cancels every local monitoring output of the same profile and group except the one belonging
	/// to the successor playback itself.
	/// </summary>
	private void CancelReplacedMonitoring(PlaybackRequest successor)
	{
		foreach (var operation in localOutputs.Values)
			if (operation.State.PlaybackId != successor.OperationId
				&& operation.State.ProfileId == successor.ProfileId
				&& operation.State.GroupId == successor.GroupId)
				operation.Cancel();
	}
	private readonly Dictionary<(Guid Profile, Guid Variant), LinkedList<MeasuredEffective>> effectiveEvidence = [];
	public AudioEvidenceStore? Evidence
	{
		get; init
		{
			// Init accessors run after the constructor, so processor is already assigned here; ??=
			// keeps any cache a supplied processor already has.
			field = value;
			if (value != null) processor.Cache ??= new ProcessedPcmCache(value.CacheRoot);
		}
	}
	/// <summary>
	/// Chains to the internal constructor, which creates a default processor; it is replaced below
	/// only when the caller supplies one.
	/// </summary>
	public AudioService(IAssetDecoder decoder, IPcmConsumer consumer, IPcmConsumer? monitoring = null,
		PcmProcessor? processor = null) : this(decoder, consumer, new Random())
	{
		this.monitoring = monitoring;
		this.processor = processor ?? this.processor;
	}
	internal AudioService(IAssetDecoder decoder, IPcmConsumer consumer, Random random)
	{
		this.decoder = decoder; this.consumer = consumer; this.random = random; processor = new();
	}
	/// <summary>
	/// consumer, monitoring and admittedOutput stay null on this path, so Create rejects every
	/// Preview request.
	/// </summary>
	public AudioService(IAssetDecoder decoder, IPcmOutput output, PcmProcessor? processor = null)
	{
		this.decoder = decoder; this.output = output; random = new(); this.processor = processor ?? new();
	}
	/// <summary>
	/// monitoring also stays null here, so Preview requests are rejected.
	/// </summary>
	public AudioService(IAssetDecoder decoder, IAdmittedPcmOutput output, TimeProvider? timeProvider = null,
		PcmProcessor? processor = null)
	{
		this.decoder = decoder; admittedOutput = output; this.timeProvider = timeProvider ?? TimeProvider.System;
		random = new(); this.processor = processor ?? new();
	}
	public void Configure(AudioSlot configuration)
	{
		lock (gate)
		{
			var key = (configuration.ProfileId, configuration.Slot.Id);
			var slot = configuration.Slot;
			// A variant dropped from the slot or pointing at another asset is retired; unchanged
			// variants keep their ConfiguredAsset and therefore their membership id and health.
			if (slots.TryGetValue(key, out var previous))
			{
				var current = slot.Variants.ToDictionary(variant => variant.Id, variant => variant.Asset);
				foreach (var previousVariant in previous.Variants)
					if (current.GetValueOrDefault(previousVariant.Id) != previousVariant.Asset)
						RetireVariant(configuration.ProfileId, previousVariant.Id);
			}
			// The cycle is rebuilt only when missing or no longer matching the slot, keeping the
			// previous LastStarted.
			if (!cycles.TryGetValue(key, out var cycle) || !cycle.Matches(slot))
				cycles[key] = new(slot.Mode, slot.Variants.Select(v => v.Id), cycle?.LastStarted);
			slots[key] = slot;
			// Only variants without a ConfiguredAsset, new or just retired, get one; promoted
			// authoring health is stamped with its Id and the next sequence so IsCurrentHealth
			// accepts it.
			foreach (var variant in slot.Variants)
				if (!currentAssets.ContainsKey((configuration.ProfileId, variant.Id)))
				{
					var asset = new ConfiguredAsset(variant.Asset);
					currentAssets[(configuration.ProfileId, variant.Id)] = asset;
					if (authoringHealth.Remove((configuration.ProfileId, variant.Id, variant.Asset), out var result))
						health[(configuration.ProfileId, variant.Id, variant.Asset)]
							= result with { MembershipId = asset.Id, EvidenceRevision = ++asset.ValidationSequence };
				}
		}
	}
	/// <summary>
	/// Keys are snapshotted with ToArray because removing from a dictionary while enumerating its
	/// keys throws; authoringHealth is deliberately left untouched.
	/// </summary>
	private void RetireVariant(Guid profileId, Guid id)
	{
		currentAssets.Remove((profileId, id));
		foreach (var key in effectiveEvidence.Keys.Where(k => k.Profile == profileId && k.Variant == id).ToArray())
			effectiveEvidence.Remove(key);
		foreach (var key in health.Keys.Where(h => h.Profile == profileId && h.Variant == id).ToArray())
			health.Remove(key);
	}
	public void RemoveSlot(Guid profileId, Guid slotId)
	{
		lock (gate)
		{
			var key = (profileId, slotId);
			// An unknown slot retires nothing, but its cycle entry is still removed.
			if (slots.Remove(key, out var previous))
			{
				foreach (var variant in previous.Variants) RetireVariant(profileId, variant.Id);
			}
			cycles.Remove(key);
		}
	}
	public void RemoveProfile(Guid profileId)
	{
		lock (gate)
		{
			foreach (var key in slots.Keys.Where(k => k.Profile == profileId).ToArray())
				RemoveSlot(key.Profile, key.Slot);
			foreach (var key in authoringHealth.Keys.Where(k => k.Profile == profileId).ToArray())
				authoringHealth.Remove(key);
		}
	}
	/// <summary>
	/// Rebuilds every cycle of the profile unconditionally, keeping each LastStarted, so
	/// reservations held by the old cycles are not carried over.
	/// </summary>
	public void ResetSelectionCycles(Guid profileId)
	{
		lock (gate)
			foreach (var pair in slots.Where(p => p.Key.Profile == profileId))
				cycles[pair.Key] = new(pair.Value.Mode, pair.Value.Variants.Select(v => v.Id),
					cycles.TryGetValue(pair.Key, out var cycle) ? cycle.LastStarted : null);
	}
	public void ForgetAuthoringAsset(Guid profileId, Guid variantId, AssetReference asset)
	{
		lock (gate)
		{
			authoringHealth.Remove((profileId, variantId, asset));
			var key = (profileId, variantId);
			if (!effectiveEvidence.TryGetValue(key, out var entries)) return;
			for (var node = entries.First; node != null;)
			{
				// Next is read before Remove because LinkedList.Remove detaches the node and
				// clears its links; an emptied list is dropped from the map.
				var next = node.Next;
				if (node.Value.Health.Asset == asset) entries.Remove(node);
				node = next;
			}
			if (entries.Count == 0) effectiveEvidence.Remove(key);
		}
	}
	/// <summary>
	/// Example: asset A is current with ValidationSequence 3, so a request for A carries A's Id and
	/// 4; a request for any other asset gets Guid.Empty and 0, which IsCurrentHealth always
	/// refuses.
	/// </summary>
	public AssetValidationRequest CaptureValidation(Guid profileId, Guid variantId, AssetReference asset)
	{
		lock (gate)
		{
			var current = currentAssets.GetValueOrDefault((profileId, variantId));
			return new AssetValidationRequest(profileId, variantId, asset,
				current?.Asset == asset ? current.Id : Guid.Empty,
				current?.Asset == asset ? ++current.ValidationSequence : 0);
		}
	}
	public Task<AssetHealth> ValidateAsync(AssetValidationRequest request, CancellationToken cancellation = default)
		=> ValidateAssetAsync(request, cancellation);

	/// <summary>
	/// At 48000 frames per second, 528000 frames reports 11 seconds, while exactly 480000 frames
	/// returns null because the limit is inclusive.
	/// </summary>
	internal static string? SelectionError(int frames)
		=> frames <= MaximumGameplayFrames ? null :
			string.Create(System.Globalization.CultureInfo.InvariantCulture,
				$"The selected audio lasts {frames / 48000d:0.###} seconds " +
				$"({frames} frames); gameplay permits at most 10 seconds ({MaximumGameplayFrames} frames) inclusive. " +
				$"Trim the Variant to 10 seconds or less.");
	/// <summary>
	/// Reference equality means a result copied or replaced in health after capture no longer
	/// counts as current.
	/// </summary>
	public bool IsCurrentHealth(AssetHealth result)
	{
		lock (gate)
			return result.MembershipId != Guid.Empty &&
				currentAssets.GetValueOrDefault((result.ProfileId, result.VariantId))?.Id == result.MembershipId &&
				ReferenceEquals(health.GetValueOrDefault((result.ProfileId, result.VariantId, result.Asset)), result);
	}
	/// <summary>
	/// 480000 frames at 48000 Hz is the 10-second gameplay limit.
	/// </summary>
	public const int MaximumGameplayFrames = 480000;
	private const string NoConsumerExclusion = "No current native consumer; no capture/warm-up";
	private const string LanesOwnedExclusion = "All four slots owned; no exact replaceable entitlement";
	private const string NotTransmittedDiagnostic =
		"Not transmitted to any unconfirmed consumer: every consumer that read this playback confirmed its end and the others never read it. Native lane retirement remains with the Engine. ";
	public IAudioOperation Create(PlaybackRequest request, IPlaybackActivation? activation = null)
	{
		PlaybackTrace?.Record(request.OperationId, "audio.request",
			("preview", request.Preview), ("voice", request.Voice),
			("admittedOutput", admittedOutput != null),
			("monitoring", request.MonitoringEnabled),
			("variants", request.Slot.Variants.Length));
		lock (gate)
		{
			if (request.Preview && monitoring == null)
				return new Rejected(request.OperationId, PlaybackStage.Failed,
					"Controlled local Preview output is not configured.");
			// && binds tighter than ||: IgnoreWhilePlaying blocks while any operation or local
			// output exists, RestartIfDifferentOtherwiseIgnore only when an operation Plays this
			// request.
			if (!request.Preview && (request.Policy == PlaybackPolicy.IgnoreWhilePlaying && (operations.Any() || localOutputs.Values.Any())
				|| request.Policy == PlaybackPolicy.RestartIfDifferentOtherwiseIgnore && operations.Any(o => o.Plays(request))))
				return new Rejected(request.OperationId, PlaybackStage.Blocked, "Gameplay or its local Monitoring is Playing.");
			var key = (request.ProfileId, request.Slot.Id);
			var cycle = cycles.GetValueOrDefault(key);
			// Rejects when the request's slot or any variant's asset differs from what Configure
			// last stored.
			if (cycle is null || !cycle.Matches(request.Slot) || !slots.ContainsKey(key)
				|| request.Slot.Variants.Any(v => currentAssets.GetValueOrDefault((request.ProfileId, v.Id))?.Asset != v.Asset))
				return new Rejected(request.OperationId, PlaybackStage.Failed,
					"Playback request no longer matches configured Slot membership/assets.");
			var assets = request.Slot.Variants
				.Where(v => currentAssets.ContainsKey((request.ProfileId, v.Id))).ToDictionary(v => v.Id,
					v => currentAssets[(request.ProfileId, v.Id)]);
			// Preview uses a fresh cycle that is never stored, so it does not reserve from or
			// advance the slot's gameplay cycle.
			if (request.Preview) cycle = new(request.Slot.Mode, request.Slot.Variants.Select(v => v.Id), null);
			if (operations.Any(o => o.BlocksSelection(cycle)))
				return new Rejected(request.OperationId, PlaybackStage.Rejected,
					"An earlier logical playback still owns an unresolved FirstPublication selection; a fresh trigger is required after observation.");
			var candidates = assets.Where(p =>
			{
				// Preview accepts every configured variant; gameplay needs a Good health entry for
				// the exact asset.
				return request.Preview || health.TryGetValue((request.ProfileId, p.Key, p.Value.Asset), out var h) && h.Status == HealthStatus.Good;
			}).Select(p => p.Key).ToHashSet();
			if (candidates.Count == 0) return new Rejected(request.OperationId, PlaybackStage.AssetInvalid, "No healthy playable candidates.");
			var selected = cycle.Reserve(request.OperationId, candidates, random);
			if (selected is null) return new Rejected(request.OperationId, PlaybackStage.Rejected, "All currently selectable candidates are reserved.");
			// The operation is added and launched while the lock is held, so a concurrent Create
			// already sees it in operations.
			var operation = new Operation(this, request, cycle, assets, activation);
			operations.Add(operation);
			operation.Launch();
			return operation;
		}
	}
	/// <summary>
	/// Waits until items exist, then drains them; each event is read once, so concurrent observers
	/// share rather than duplicate the stream, and the loop ends when the channel completes.
	/// </summary>
	public async IAsyncEnumerable<PlaybackEvent> ObserveAsync([EnumeratorCancellation] CancellationToken cancellation = default)
	{
		while (await events.Reader.WaitToReadAsync(cancellation))
			while (events.Reader.TryRead(out var item)) yield return item;
	}
	private void Publish(PlaybackEvent item)
	{
		PlaybackTrace?.Record(
			item.OperationId, "audio.event",
			("stage", item.Stage), ("variant", item.VariantId),
			("detail", item.Detail), ("localStage", item.Monitoring?.Stage),
			("localPublication",
				item.Monitoring?.LocalPublication?.Published),
			("localSourceFrames",
				item.Monitoring?.LocalPublication?.SourceFrames),
			("localStartBasis", item.Monitoring?.StartBasis));
		// On an unbounded channel TryWrite fails only after the writer is completed.
		events.Writer.TryWrite(item);
	}
	bool IManagedAudioCompressor.CompressionEnabled => CompressManagedAudio;
	/// <summary>
	/// The throw sits inside the expression, so a disabled compressor throws synchronously instead
	/// of returning a faulted task.
	/// </summary>
	Task<IPreparedAudioSource> IManagedAudioCompressor.CompressManagedAsync(Stream wave, CancellationToken cancellation)
		=> CompressManagedAudio
			? compressingImporter.CompressWaveAsync(wave, cancellation)
			: throw new InvalidOperationException("This composition keeps the WAV managed audio contract.");
	public bool CompressManagedAudio { get; init; }
	public Task<IPreparedAudioSource> PrepareImportAsync(string source, CancellationToken cancellation)
		=> (CompressManagedAudio ? compressingImporter : sourceImporter).PrepareImportAsync(source, cancellation);
	public Func<IAdmittedPcmOperation, bool?>? RetirementProbe { get; set; }
	public Func<IAdmittedPcmOperation, bool?>? ConsumptionProbe { get; set; }
	public Func<IAdmittedPcmOperation, bool, (bool Late, bool RetainedAbsence)?>? ListenerAbsenceProbe { get; set; }
}
