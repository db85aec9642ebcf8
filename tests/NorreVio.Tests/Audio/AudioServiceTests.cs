/*
 * Drives AudioService end to end over real files. Each test writes WAV assets into the input root,
 * configures a slot and validates its variants, then plays through the in-file Sink, which pulls
 * PCM in 4_800-frame blocks. Frame counts follow 48 kHz arithmetic: seconds times 48_000, less any
 * trim, divided by the speed. Import tests take a separate path: they prepare WAV, mp3 or Opus
 * sources into managed assets and then validate those assets directly.
 */
using System.Collections.Immutable;
using NorreVio.Audio;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Tests.Audio;

/// <summary>The audio service as the Desktop composes it: managed WAV assets under a store root, a consumer-paced sink.</summary>
public sealed class AudioServiceTests : IDisposable
{
    /// <summary>
    /// Supplies the store root that both the decoder and Variant use, and writes or encodes the
    /// source audio.
    /// </summary>
    private readonly AudioInput input = new();
    /// <summary>
    /// A new test instance is made per test, so Delivered starts empty in each test but accumulates
    /// over every playback within it.
    /// </summary>
    private readonly Sink sink = new();
    /// <summary>
    /// One profile id and page id serve every asset owner, slot, profile and request, so the
    /// ownership checks line up.
    /// </summary>
    private readonly Guid profileId = Guid.NewGuid(), pageId = Guid.NewGuid();
    private readonly AudioService service;

    public AudioServiceTests()
    {
        AudioInput.Decoders(Path.Combine(AppContext.BaseDirectory, "Decoders"));
        // The decoder resolves asset paths against input.Root, the same root where Variant stores
        // its files.
        service = new AudioService(new WaveAssetDecoder(input.Root, null), sink, null, null);
    }

    public void Dispose() => input.Dispose();

    /// <summary>A managed WAV asset of the profile, stored where the decoder's store root resolves it.</summary>
    private VariantDocument Variant(double seconds, VariantTrim? trim = null)
    {
        var assetId = Guid.NewGuid();
        // OwnerProfileId ties the asset to this test's profile; an asset owned by another profile
        // is refused, as the Profile8 tests show.
        var asset = new AssetReference(ManagedAudioPath.For(assetId, ManagedAudioFormat.Wav), 1) { OwnerProfileId = profileId, AssetId = assetId };
        // File.Move does not create directories, so the audio folder under the root must exist
        // before the move.
        Directory.CreateDirectory(Path.Combine(input.Root, "audio"));
        // The wave is 48 kHz mono at level 0.25, so its frame count is seconds × 48_000; for
        // example, 12 s gives 576_000.
        File.Move(input.Wave(assetId.ToString("N") + ".wav", 48_000, 1, seconds, 0.25f), Path.Combine(input.Root, asset.Path));
        return new VariantDocument(Guid.NewGuid(), "Take", asset, new VariantSettings { Trim = trim! });
    }

    private async Task<SlotDocument> ConfiguredSlot(VariantDocument variant)
    {
        var slot = new SlotDocument(Guid.NewGuid(), "Slot", SelectionMode.Sequential, new GainSettings(), [variant]);
        // The slot is configured before its validation is captured, so the health describes this
        // slot's variant.
        service.Configure(new AudioSlot(profileId, slot));
        var health = await service.ValidateAsync(service.CaptureValidation(profileId, variant.Id, variant.Asset));
        // Health is required to be both Good and current, so a later failure points at playback
        // rather than validation.
        Assert.Equal(HealthStatus.Good, health.Status);
        Assert.True(service.IsCurrentHealth(health));
        return slot;
    }

    /// <summary>
    /// Wraps the slot in a one-page profile with no position bindings; speed is the second
    /// Processing value, which divides the output frames.
    /// </summary>
    private ProfileDocument Profile(SlotDocument slot, float speed = 1) =>
        new(profileId, 1, "Profile", [new PageDocument(pageId, "Page", [slot])], ImmutableDictionary<int, Binding>.Empty)
        { Processing = new(0, speed) };

    /// <summary>
    /// Each request gets a fresh id and plays at gain 1 under the concurrent policy; the 30 s wait
    /// turns a stalled playback into a failed test instead of a hang.
    /// </summary>
    private Task<PlaybackResult> Play(SlotDocument slot, float speed = 1) =>
        service.Create(new PlaybackRequest(Guid.NewGuid(), profileId, pageId, slot, 1f, VoiceInputMode.Continuous,
            PlaybackPolicy.Concurrent) { Processing = new(0, speed) }).Completion.WaitAsync(TimeSpan.FromSeconds(30));

    [Theory]
    [InlineData("wav")]
    [InlineData("mp3")]
    [InlineData("opus")]
    public async Task Imported_sources_validate_as_playable_48_kHz_assets(string kind)
    {
        // This source is 2 s of stereo at 44_100 Hz, so the prepared asset must hold about 96_000
        // frames, which is 2 s at 48 kHz.
        var wave = input.Wave("source.wav", 44_100, 2, 2.0, 0.4f);
        // The mp3 and Opus sources are encoded from the same WAV, so all three cases expect the
        // same length.
        var source = kind switch
        {
            "mp3" => input.Encode(wave, "source.mp3", "-c:a", "libmp3lame"),
            "opus" => input.Encode(wave, "source.opus", "-c:a", "libopus"),
            _ => wave
        };
        using var prepared = await service.PrepareImportAsync(source, CancellationToken.None);
        var asset = new AssetReference(prepared.Path, 1);

        var health = await service.ValidateAsync(service.CaptureValidation(profileId, Guid.NewGuid(), asset));

        // Every kind ends as a managed WAV, because this service leaves CompressManagedAudio
        // unset.
        Assert.Equal((HealthStatus.Good, ManagedAudioFormat.Wav), (health.Status, prepared.Format));
        // ±1_200 frames allows a 25 ms difference at 48 kHz.
        Assert.InRange(health.PreparedFrames!.Value, 96_000 - 1_200, 96_000 + 1_200);
        Assert.NotNull(health.SourceSha256);
    }

    [Fact]
    public async Task Compressing_service_keeps_imports_as_managed_Ogg_Opus()
    {
        // This service uses the same store and sink, but with CompressManagedAudio on, so imports
        // are kept as Ogg Opus instead of WAV.
        var compressing = new AudioService(new WaveAssetDecoder(input.Root, null), sink, null, null) { CompressManagedAudio = true };
        var mp3 = input.Encode(input.Wave("source.wav", 48_000, 1, 1.0), "source.mp3", "-c:a", "libmp3lame");

        using var prepared = await compressing.PrepareImportAsync(mp3, CancellationToken.None);

        Assert.Equal(ManagedAudioFormat.OggOpus, prepared.Format);
        var health = await compressing.ValidateAsync(compressing.CaptureValidation(profileId, Guid.NewGuid(), new(prepared.Path, 1)));
        Assert.Equal(HealthStatus.Good, health.Status);
        // 1 s at 48 kHz gives about 48_000 frames, checked with the same 25 ms tolerance.
        Assert.InRange(health.PreparedFrames!.Value, 48_000 - 1_200, 48_000 + 1_200);
    }

    [Fact]
    public async Task A_missing_asset_validates_as_missing()
    {
        var variant = Variant(1);
        // The file is deleted after Variant stored it, so the reference points at nothing and
        // validation reports FileMissing.
        File.Delete(Path.Combine(input.Root, variant.Asset.Path));
        service.Configure(new AudioSlot(profileId, new SlotDocument(Guid.NewGuid(), "Slot", SelectionMode.Sequential, new GainSettings(), [variant])));

        var health = await service.ValidateAsync(service.CaptureValidation(profileId, variant.Id, variant.Asset));

        Assert.Equal((HealthStatus.Fail, AssetFailure.FileMissing), (health.Status, health.Reason));
    }

    [Fact]
    public async Task A_twelve_second_clip_is_refused_for_gameplay()
    {
        // 12 s gives 576_000 frames, above the 480_000 frames that 10 s allows at 48 kHz.
        var slot = await ConfiguredSlot(Variant(12));

        var effective = await service.ValidateEffectiveAsync(Profile(slot));
        var row = Assert.Single(effective.Variants);
        Assert.Equal((576_000, VariantGameplayEligibility.DurationExceeded), (row.OutputFrames!.Value, row.Eligibility));

        var played = await Play(slot);
        // Playback is refused before any audio reaches the sink, so Delivered stays empty.
        Assert.NotEqual(PlaybackStage.Completed, played.Stage);
        Assert.Contains("gameplay permits at most 10 seconds", played.Detail);
        Assert.Empty(sink.Delivered);
    }

    [Fact]
    public async Task Trim_and_speed_change_are_followed_by_the_frame_count()
    {
        // The trim from 48_000 to 192_000 keeps 144_000 frames (3 s); speed 2 halves that to
        // 72_000.
        var slot = await ConfiguredSlot(Variant(12, new VariantTrim(48_000, 192_000)));

        var trimmed = Assert.Single((await service.ValidateEffectiveAsync(Profile(slot))).Variants);
        // Unlike ValidateEffectiveAsync above at speed 1, this processes the trimmed audio at the
        // profile's speed 2.
        var faster = Assert.Single((await service.ProcessEffectiveAsync(Profile(slot, 2f), 1)).Variants);
        Assert.Equal((144_000, (string?)null), (trimmed.OutputFrames!.Value, trimmed.Error));
        Assert.Equal((72_000, (string?)null), (faster.OutputFrames!.Value, faster.Error));

        var played = await Play(slot, 2f);
        Assert.Equal(PlaybackStage.Completed, played.Stage);
        // Playback consumes exactly the processed count, so trim and speed also apply at play
        // time.
        Assert.Equal(72_000, played.FramesConsumed);
    }

    [Fact]
    public async Task A_slot_plays_its_complete_pcm_into_the_output()
    {
        var slot = await ConfiguredSlot(Variant(1.5));
        var events = new List<PlaybackEvent>();
        using var stop = new CancellationTokenSource();
        // Observation runs on its own task and adds events from another thread, so the list is
        // only touched under its lock.
        var observing = Task.Run(async () => { await foreach (var item in service.ObserveAsync(stop.Token)) lock (events) events.Add(item); });

        var played = await Play(slot);

        // 1.5 s at 48 kHz mono is 72_000 frames, and all of them are consumed and delivered.
        Assert.Equal((PlaybackStage.Completed, true, 72_000L), (played.Stage, played.Started, played.FramesConsumed));
        Assert.Equal(slot.Variants[0].Id, played.VariantId);
        var delivered = sink.Delivered.ToArray();
        Assert.Equal(72_000, delivered.Length);
        // A sine of peak 0.25 has RMS 0.25/√2 ≈ 0.177; the ±1% band checks that the delivered PCM
        // keeps the stored level, not just the length.
        Assert.InRange(AudioInput.Rms(delivered), 0.25 / Math.Sqrt(2) * 0.99, 0.25 / Math.Sqrt(2) * 1.01);
        // The short delay lets trailing events reach the observer before cancelling; ContinueWith
        // then absorbs whatever exception the cancelled enumeration ends with.
        await Task.Delay(100);
        stop.Cancel();
        await observing.ContinueWith(_ => { });
        lock (events)
            Assert.Contains(events, e => e.Stage == PlaybackStage.Active && e.VariantId == slot.Variants[0].Id);
    }

    [Fact]
    public async Task Sequential_slot_takes_its_variants_in_turn()
    {
        var first = Variant(0.5);
        var second = Variant(0.5);
        var slot = new SlotDocument(Guid.NewGuid(), "Slot", SelectionMode.Sequential, new GainSettings(), [first, second]);
        service.Configure(new AudioSlot(profileId, slot));
        foreach (var variant in slot.Variants)
            await service.ValidateAsync(service.CaptureValidation(profileId, variant.Id, variant.Asset));

        var order = new List<Guid?>();
        // Three plays over two variants: Sequential wraps back to the first variant after the
        // last.
        for (var turn = 0; turn < 3; turn++) order.Add((await Play(slot)).VariantId);

        Assert.Equal([first.Id, second.Id, first.Id], order);
    }

    [Fact]
    public async Task Cancelling_a_playing_slot_ends_it_cancelled()
    {
        var slot = await ConfiguredSlot(Variant(2));
        // With Hold set, the sink keeps the first block and then waits for cancellation, so the
        // playback is part-way through when Cancel is called.
        sink.Hold = true;
        var operation = service.Create(new PlaybackRequest(Guid.NewGuid(), profileId, pageId, slot, 1f,
            VoiceInputMode.Continuous, PlaybackPolicy.Concurrent));
        // Started completes on the first delivered block, proving playback began before the
        // cancel.
        await sink.Started.Task.WaitAsync(TimeSpan.FromSeconds(30));

        operation.Cancel();
        var result = await operation.Completion.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal((PlaybackStage.Cancelled, true), (result.Stage, result.Started));
        // 2 s is 96_000 frames; the range requires that some frames were consumed, but not all of
        // them.
        Assert.InRange(result.FramesConsumed, 1, 95_999);
    }

    [Fact]
    public async Task Waveform_of_an_asset_spans_its_decoded_frames()
    {
        var variant = Variant(1);

        var waveform = await service.InspectWaveformAsync(variant.Asset, CancellationToken.None);

        Assert.Null(waveform.Error);
        // A 1 s clip of 48_000 frames is summarised as 2_048 peak pairs, whose extremes match the
        // wave's ±0.25 level.
        Assert.Equal(2_048, waveform.Peaks.Length);
        Assert.InRange(waveform.Peaks.Max(p => p.Maximum), 0.24f, 0.26f);
        Assert.InRange(waveform.Peaks.Min(p => p.Minimum), -0.26f, -0.24f);
    }

    [Fact]
    public async Task Preview_without_a_local_output_fails_and_says_so()
    {
        var variant = Variant(0.5);
        var states = new List<PreviewState>();

        // WindowsDefault output is requested, but this service has no local output configured, so
        // the preview fails instead of playing.
        var preview = service.CreatePreview(new PreviewRequest(Guid.NewGuid(), profileId, 1, new PageLocalLocation(pageId),
            Guid.NewGuid(), variant, 1f, new ProcessingSettings(), new LocalOutputPreference(LocalOutputMode.WindowsDefault)),
            Task.CompletedTask, state => { lock (states) states.Add(state); });
        var result = await preview.Completion.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(PreviewStage.Failed, result.State.Stage);
        Assert.Contains("Local Preview output is not configured", result.State.Detail);
        // The last state pushed to the callback matches the final result, so listeners also end on
        // Failed.
        lock (states) Assert.Equal(PreviewStage.Failed, states[^1].Stage);
    }

    /// <summary>Takes each playback's blocks as fast as it is handed them.</summary>
    private sealed class Sink : IPcmConsumer
    {
        /// <summary>
        /// Appends are taken under a lock in ConsumeAsync; tests read the list after Completion.
        /// </summary>
        public List<float> Delivered { get; } = [];

        /// <summary>Stops after the first block until the playback is cancelled.</summary>
        public bool Hold { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from running inline inside
        /// ConsumeAsync's loop.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation)
        {
            // Pulls 4_800 frames (100 ms at 48 kHz mono) at a time until an empty block marks the
            // end.
            for (var block = playback.Consume(4_800); !block.Samples.IsEmpty; block = playback.Consume(4_800))
            {
                lock (Delivered) Delivered.AddRange(block.Samples);
                // Only the first block completes Started; later TrySetResult calls do nothing.
                Started.TrySetResult();
                // Task.Delay throws once the token is cancelled, which ends ConsumeAsync with the
                // playback's cancellation.
                if (Hold) await Task.Delay(Timeout.Infinite, cancellation);
            }
        }
    }
}
