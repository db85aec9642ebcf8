/*
 * Works out, per profile, how many frames each variant occupies after its trim and the profile's
 * pitch and speed, and whether that fits the gameplay limit. CaptureEffective builds rows under
 * the gate from source health and remembered results; open rows are then filled on the thread pool
 * by PlanRowsAsync or MeasureEffectiveAsync from the evidence store or PcmProcessor.PlanOutput.
 * Every filled result passes through RememberEffective, which ties it to the exact AssetHealth
 * instance it came from.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.Wave;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioSampleListening, IManagedAudioCompressor, IAudioWaveform, IAudioPreview, IAudioSourceImporter
{
	/// <summary>
	/// True only when the refusal came from missing consumers or owned lanes and, where lanes are
	/// owned, every other live admitted operation gets a true first element from
	/// ListenerAbsenceProbe. Any other disposition or reason, an empty list, a missing probe, a
	/// probe exception, or a null or false result gives false.
	/// </summary>
	private bool UnheardRefusal(Operation self, PcmAdmission admission)
	{
		if (admission.Disposition is not (PcmAdmissionDisposition.SkippedCapability or PcmAdmissionDisposition.AllUnavailable)) return false;
		var exclusions = admission.Exclusions;
		if (exclusions.IsDefaultOrEmpty || exclusions.Any(e => e.Reason is not NoConsumerExclusion and not LanesOwnedExclusion)) return false;
		if (!exclusions.Any(e => e.Reason == LanesOwnedExclusion)) return true;
		IAdmittedPcmOperation[] live;
		// Handles are copied under the gate and probed outside it; the calling operation is left
		// out.
		lock (gate) live = [.. operations.Where(o => o != self).Select(o => o.LiveAdmittedHandle).OfType<IAdmittedPcmOperation>()];
		if (live.Length == 0) return true;
		var probe = ListenerAbsenceProbe;
		if (probe is null) return false;
		foreach (var op in live)
		{
			(bool Listening, bool Disclosed)? result;
			try { result = probe(op, false); } catch (Exception fault) when (fault is not OutOfMemoryException) { return false; }
			if (result is not ({ } listening, _) || !listening) return false;
		}
		return true;
	}
	/// <summary>
	/// Example: 96,000 interleaved samples in stereo at 48,000 Hz give one second; a zero rate or
	/// channel count yields zero instead of dividing by zero.
	/// </summary>
	private static TimeSpan ClipDuration(PcmClip clip) => clip.SampleRate > 0 && clip.Channels > 0 ? TimeSpan.FromSeconds((double)clip.Samples.Length / clip.Channels / clip.SampleRate) : TimeSpan.Zero;

	/// <summary>
	/// Returns the same instance when there is no trim. Trim offsets are 48 kHz frames, so any
	/// other rate is refused, as is a range that does not fit.
	/// </summary>
	internal static PreparedPcm ApplyTrim(PreparedPcm original, VariantTrim? trim)
	{
		if (trim is null) return original;
		if (original.SampleRate != 48_000 || !trim.Fits(original.Frames)) throw new ArgumentException("The trim interval is outside the decoded original audio. Reset Trim or choose a valid range.");
		// Samples are interleaved, so offsets scale by channel count: a stereo trim starting at
		// frame 100 for 480 frames takes samples 200 through 1159.
		return new(original.SampleRate, original.Channels, original.Samples.Slice(trim.StartFrame * original.Channels, trim.Frames * original.Channels), new(trim.Frames, original.SampleRate));
	}

	public async Task<AudioWaveform> InspectWaveformAsync(AssetReference asset, CancellationToken cancellation)
	{
		try
		{
			var pcm = await decoder.DecodeAsync(asset, cancellation).ConfigureAwait(false);
			var count = Math.Min(2048, pcm.Frames);
			var peaks = ImmutableArray.CreateBuilder<WaveformPeak>(count);
			for (var point = 0; point < count; point++)
			{
				cancellation.ThrowIfCancellationRequested();
				// Bounds are computed in long so the product cannot overflow int. With 5,000
				// frames and 2,048 points, point 0 covers frames 0 to 1 and point 1 frames 2 to 3;
				// every frame falls in exactly one bucket.
				var firstFrame = (int)((long)point * pcm.Frames / count);
				var lastFrame = (int)((long)(point + 1) * pcm.Frames / count);
				// Starting at zero makes every peak span zero, even for an all-positive bucket.
				float minimum = 0f;
				float maximum = 0f;
				for (var frame = firstFrame; frame < lastFrame; frame++)
				{
					for (var channel = 0; channel < pcm.Channels; channel++)
					{
						var sample = pcm.Samples[frame * pcm.Channels + channel];
						minimum = Math.Min(minimum, sample);
						maximum = Math.Max(maximum, sample);
					}
				}
				peaks.Add(new WaveformPeak(minimum, maximum));
			}
			return new(asset, pcm.Frames, pcm.SampleRate, pcm.OriginalDuration, peaks.MoveToImmutable(), null);
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			// Decode failures come back inside the result, with zero frames, a 48 kHz rate and no
			// peaks; requested cancellation and out-of-memory still propagate.
			var detail = $"The source cannot be decoded: {error.Message}";
			return WaveformPresentation.Attach(new(asset, 0, 48_000, null, [], detail), PresentationText.Text("Audio.Waveform.DecodeFailed", detail, ExceptionPresentation.For(error)));
		}
	}
	/// <summary>
	/// Health is current only while the variant's registered asset is this exact asset, so a
	/// reassigned variant gets null even if an older entry remains.
	/// </summary>
	private AssetHealth? CurrentHealth(Guid profile, Guid variant, AssetReference asset)
	{
		if (currentAssets.GetValueOrDefault((profile, variant))?.Asset != asset) return null;
		return health.GetValueOrDefault((profile, variant, asset));
	}
	private AssetHealth? EffectiveSourceHealth(Guid profile, Guid variant, AssetReference asset) => CurrentHealth(profile, variant, asset) ?? authoringHealth.GetValueOrDefault((profile, variant, asset));
	private Guid CurrentMembership(Guid profile, Guid variant, AssetReference asset)
	{
		var current = currentAssets.GetValueOrDefault((profile, variant));
		return current is not null && current.Asset == asset ? current.Id : Guid.Empty;
	}
	private static string? CapacityError(int frames, ProfileProcessing processing) => frames <= MaximumGameplayFrames ? null : FormattableString.Invariant($"Speed {processing.Speed:G9}× and Pitch {processing.PitchSemitones:G9} semitones produce {frames} actual frames; gameplay permits at most {MaximumGameplayFrames} inclusive. Original asset health is unchanged.");
	/// <summary>
	/// Excludes a variant when its current health failed, its trim does not fit a known prepared
	/// frame count, the trim length fails SelectionError, or a remembered result for this health
	/// instance, processing and trim carries an error. Authoring health is not consulted.
	/// </summary>
	private bool HasGameplayExclusion(Guid profile, VariantDocument variant, ProfileProcessing processing)
	{
		var known = CurrentHealth(profile, variant.Id, variant.Asset);
		if (known?.Status == HealthStatus.Fail) return true;
		if (known?.Status == HealthStatus.Good && variant.Settings.Trim is { } stored && (known.PreparedFrames is not { } prepared || !stored.Fits(prepared))) return true;
		if (known?.Status == HealthStatus.Good && variant.Settings.Trim?.Frames is { } selected && SelectionError(selected) is not null) return true;
		var evidence = effectiveEvidence.GetValueOrDefault((profile, variant.Id));
		return evidence is not null && evidence.Any(e => ReferenceEquals(e.Health, known) && e.Processing == processing
			&& (e.Trim is null ? variant.Settings.Trim is null : variant.Settings.Trim is not null && variant.Settings.Trim.StartFrame == e.Trim.StartFrame && variant.Settings.Trim.Frames == e.Trim.Frames) && e.Error is not null);
	}
	public Task<EffectiveAudioValidation> ValidateEffectiveAsync(ProfileDocument profile, CancellationToken cancellation = default) => ProcessEffectiveAsync(profile, 0, cancellation);
	public Task<EffectiveAudioValidation> PlanEffectiveAsync(ProfileDocument profile, CancellationToken cancellation = default)
	{
		var capture = CaptureEffective(profile, true, out var requiresWork);
		return requiresWork ? Task.Run(() => PlanRowsAsync(profile, capture, cancellation)) : Task.FromResult(capture);
	}
	private async Task<EffectiveAudioValidation> PlanRowsAsync(ProfileDocument profile, EffectiveAudioValidation capture, CancellationToken cancellation)
	{
		var rows = capture.Variants.ToArray();
		var trims = new Dictionary<Guid, VariantTrim?>();
		// If a variant id repeats across slots, the first slot's trim is used.
		foreach (var variant in SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Slot.Variants)) trims.TryAdd(variant.Id, variant.Settings.Trim);
		var unknown = false;
		for (var index = 0; index < rows.Length; index++)
		{
			var row = rows[index];
			if (row.SourceHealth is not { Status: HealthStatus.Good } source || row.OutputFrames is not null || row.Error is not null) continue;
			cancellation.ThrowIfCancellationRequested();
			var trim = trims[row.VariantId];
			if (Evidence is { } evidence && source.SourceSha256 is { } sourceSha256 && evidence.ReadEffective(AudioEvidenceStore.EffectiveKey(sourceSha256, profile.Processing, trim)) is { } stored)
			{
				// Stored frames are rechecked against the current gameplay limit; the stored error
				// is used only when no frames were recorded.
				var storedError = stored.Frames is { } storedFrames ? CapacityError(storedFrames, profile.Processing) : stored.Error;
				rows[index] = row with { OutputFrames = stored.Frames, Error = storedError };
				RememberEffective(profile.Id, row.VariantId, source, profile.Processing, stored.Frames, storedError, trim, true);
				continue;
			}
			// Rows without prepared frames or original duration cannot be planned and are passed
			// on to MeasureEffectiveAsync.
			if (source.PreparedFrames is not { } preparedFrames || source.OriginalDuration is not { } original) { unknown = true; continue; }
			// A trimmed source is planned from the trim length at 48,000 Hz, an untrimmed one from
			// the prepared frames and original duration.
			var (plannedValue, failure, reason) = PcmProcessor.PlanOutput(trim?.Frames ?? preparedFrames, trim is null ? original : new(trim.Frames, 48_000), profile.Processing.PitchSemitones, profile.Processing.Speed);
			var plannedError = plannedValue is { } planned ? CapacityError(planned, profile.Processing) : $"Pitch/Speed processing: {failure}: {reason}";
			rows[index] = row with { OutputFrames = plannedValue, Error = plannedError };
			RememberEffective(profile.Id, row.VariantId, source, profile.Processing, plannedValue, plannedError, trim, false);
		}
		var planned_capture = capture with { Variants = [.. rows] };
		return unknown ? await MeasureEffectiveAsync(profile, planned_capture, cancellation).ConfigureAwait(false) : planned_capture;
	}

	public async Task<EffectiveAudioValidation> ProcessEffectiveAsync(ProfileDocument profile, int parallelism, CancellationToken cancellation = default)
	{
		var capture = CaptureEffective(profile, false, out var requiresWork);
		return requiresWork ? await Task.Run(() => MeasureEffectiveAsync(profile, capture, cancellation, parallelism)).ConfigureAwait(false) : capture;
	}
	/// <summary>
	/// Runs under the gate. Rows whose health is not Good, whose trim is invalid, whose processing
	/// is neutral or that match a remembered result need no work; any other Good row sets
	/// requiresWork. Planned captures accept unprocessed estimates, validation captures only
	/// processed entries.
	/// </summary>
	private EffectiveAudioValidation CaptureEffective(ProfileDocument profile, bool planned, out bool requiresWork)
	{
		var rows = ImmutableArray.CreateBuilder<EffectiveVariantValidation>();
		requiresWork = false;
		lock (gate)
		{
			foreach (var (location, slot) in SlotOwnership.EnumerateSlots(profile))
			{
				foreach (var variant in slot.Variants)
				{
					var known = EffectiveSourceHealth(profile.Id, variant.Id, variant.Asset);
					EffectiveVariantValidation row = new(location, slot.Id, variant.Id, variant.Asset, known, null, null, CurrentMembership(profile.Id, variant.Id, variant.Asset));
					if (known?.Status == HealthStatus.Good)
					{
						if (variant.Settings.Trim is { } stored && (known.PreparedFrames is not { } decoded || !stored.Fits(decoded)))
						{
							row = row with { Error = "Trim is outside the original audio. Reset Trim or choose a valid range." };
						}
						else if (variant.Settings.Trim is { } trim && SelectionError(trim.Frames) is { } selectionError)
						{
							row = row with { SelectedFrames = trim.Frames, Error = selectionError };
						}
						else if (profile.Processing.PitchSemitones == 0 && profile.Processing.Speed == 1)
						{
							// Neutral processing keeps the frame count: 96,000 prepared frames
							// with a 48,000-frame trim give 48,000 output frames, then checked
							// against the limit.
							if (known.PreparedFrames is { } frames)
							{
								frames = variant.Settings.Trim?.Frames ?? frames;
								row = row with { OutputFrames = frames, Error = CapacityError(frames, profile.Processing) };
							}
						}
						else
						{
							var key = (profile.Id, variant.Id);
							// ReferenceEquals ties the cache to one health object, so a
							// revalidated source misses even with equal values.
							var cached = effectiveEvidence.GetValueOrDefault(key)?.FirstOrDefault(e => ReferenceEquals(e.Health, known) && e.Processing == profile.Processing && e.Trim == variant.Settings.Trim && (planned || e.Processed));
							if (cached is not null) row = row with { OutputFrames = cached.Frames, Error = cached.Error };
							else requiresWork = true;
						}
					}
					rows.Add(row);
				}
			}
		}
		return new(profile.Id, profile.Revision, rows.ToImmutable());
	}
	private async Task<EffectiveAudioValidation> MeasureEffectiveAsync(ProfileDocument profile, EffectiveAudioValidation capture, CancellationToken cancellation, int parallelism = 0)
	{
		var rows = capture.Variants.ToArray();
		var incomplete = 0;
		var trims = new Dictionary<Guid, VariantTrim?>();
		foreach (var variant in SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Slot.Variants)) trims.TryAdd(variant.Id, variant.Settings.Trim);
		cancellation.ThrowIfCancellationRequested();
		// Each body writes only its own index of rows, so the array needs no lock; a parallelism
		// of zero or less uses EffectiveParallelism.
		await Parallel.ForEachAsync(Enumerable.Range(0, rows.Length).Where(i => rows[i].SourceHealth?.Status == HealthStatus.Good && rows[i].OutputFrames is null && rows[i].Error is null).ToArray(), new ParallelOptions { MaxDegreeOfParallelism = parallelism > 0 ? parallelism : EffectiveParallelism, CancellationToken = cancellation }, async (i, token) =>
		{
			var row = rows[i];
			if (row.SourceHealth is not { } known) return;
			try
			{
				var trim = trims[row.VariantId];
				var key = AudioEvidenceStore.EffectiveKey(known.SourceSha256!, profile.Processing, trim);
				if (Evidence?.ReadEffective(key) is { } stored)
				{
					var storedError = stored.Frames is { } storedFrames ? CapacityError(storedFrames, profile.Processing) : stored.Error;
					rows[i] = row with { OutputFrames = stored.Frames, Error = storedError };
					RememberEffective(profile.Id, row.VariantId, known, profile.Processing, stored.Frames, storedError, trim, true);
					return;
				}
				// Counted so the returned validation reports Complete as false.
				if (known.PreparedFrames is not { } frames || known.OriginalDuration is not { } original) { Interlocked.Increment(ref incomplete); return; }
				var (plannedValue, failure, reason) = PcmProcessor.PlanOutput(trim?.Frames ?? frames, trim is null ? original : new(trim.Frames, 48_000), profile.Processing.PitchSemitones, profile.Processing.Speed);
				var plannedError = plannedValue is { } planned ? CapacityError(planned, profile.Processing) : $"Pitch/Speed processing: {failure}: {reason}";
				rows[i] = row with { OutputFrames = plannedValue, Error = plannedError };
				RememberEffective(profile.Id, row.VariantId, known, profile.Processing, plannedValue, plannedError, trim, false);
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				// Resource-limit and cancellation failures are remembered as processed, so a later
				// validation capture reuses this error instead of measuring again.
				var preservable = error is PcmProcessingException processing && processing.Failure is PcmProcessingFailure.ResourceLimit or PcmProcessingFailure.Cancelled;
				var message = "Pitch/Speed processing could not be measured: " + error.Message;
				rows[i] = row with { Error = message };
				RememberEffective(profile.Id, row.VariantId, known, profile.Processing, null, message, trims[row.VariantId], preservable);
			}
		}).ConfigureAwait(false);
		return capture with { Variants = [.. rows], Complete = incomplete == 0 };
	}
	/// <summary>
	/// Drops the result if the variant's effective health is no longer the instance it was computed
	/// from; an unprocessed estimate never displaces a processed result for the same inputs.
	/// </summary>
	private void RememberEffective(Guid profile, Guid variant, AssetHealth known, ProfileProcessing processing, int? frames, string? error, VariantTrim? trim = null, bool processed = true)
	{
		lock (gate)
		{
			if (!ReferenceEquals(EffectiveSourceHealth(profile, variant, known.Asset), known)) return;
			var key = (profile, variant); if (!effectiveEvidence.TryGetValue(key, out var values)) effectiveEvidence[key] = values = new();
			if (!processed && values.Any(e => ReferenceEquals(e.Health, known) && e.Processing == processing && e.Trim == trim && e.Processed)) return;
			// Removes entries tied to an older health instance and any entry for the same
			// processing and trim, so each combination appears once.
			var node = values.First; while (node is not null) { var next = node.Next; if (!ReferenceEquals(node.Value.Health, known) || (node.Value.Processing == processing && node.Value.Trim == trim)) values.Remove(node); node = next; }
			// Newest first, two kept: remembering speed 0.8 when entries for 1.5 and 2.0 exist
			// leaves 0.8 and 1.5.
			values.AddFirst(new MeasuredEffective(known, processing, frames, error, trim, processed));
			while (values.Count > 2) values.RemoveLast();
		}
	}
}
