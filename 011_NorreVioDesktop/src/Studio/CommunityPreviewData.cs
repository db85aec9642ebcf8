using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

// A Community item decoded for the user's own computer.
internal sealed record CommunityReelEntry(
    int Index,
    CommunityPreviewSound Sound,
    SlotLocation Location,
    PageDocument? Page,
    SlotDocument Slot,
    VariantDocument Variant,
    ProcessingSettings Processing);

// Sound files are extracted under a private, freshly-created folder and handed
// to the real audio service by path, exactly as a local Profile is played. The
// folder is removed when the viewer closes - exit runs no finaliser, so every
// preview that did not was swept at the next start instead.
internal sealed class CommunityPreviewData : IDisposable
{
    internal required Profile8Document Profile { get; init; }
    internal required ImmutableArray<CommunityReelEntry> Reel { get; init; }
    internal required string Folder { get; init; }

    internal ProfileDocument Content => Profile.Content;

    internal static CommunityPreviewData Create(CommunityPreviewContent content, string? root = null)
    {
        var profile = Profile8Codec.Decode(content.ProfileJson);
        var document = profile.Content;
        var parent = root ?? Path.Combine(Path.GetTempPath(), "NorreVio", "CommunityPreview");
        SweepStale(parent);
        var folder = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var entries = ImmutableArray.CreateBuilder<CommunityReelEntry>();
            foreach (var sound in content.Manifest.Reel)
            {
                PageDocument? page = null;
                SlotLocation location;
                SlotDocument? slot;
                if (sound.Location == "page")
                {
                    page = document.Pages.FirstOrDefault(p => p.Id == sound.PageId)
                        ?? throw new InvalidDataException("A reel entry names an unknown Page.");
                    location = new PageLocalLocation(page.Id);
                    slot = page.Slots.FirstOrDefault(s => s.Id == sound.SlotId);
                }
                else
                {
                    location = new IndependentLocation();
                    slot = document.IndependentSlots.Select(s => s.Slot).FirstOrDefault(s => s.Id == sound.SlotId);
                }
                if (slot is null) throw new InvalidDataException("A reel entry names an unknown Slot.");
                var variant = slot.Variants.FirstOrDefault(v => v.Id == sound.VariantId)
                    ?? throw new InvalidDataException("A reel entry names an unknown Variant.");

                var path = Path.Combine(folder, $"{entries.Count}-" + Path.GetFileName(sound.File).Replace('/', '-'));
                File.WriteAllBytes(path, content.Sounds[sound.File]);
                var extracted = variant with { Asset = new AssetReference(path, 0) };
                entries.Add(new CommunityReelEntry(
                    entries.Count, sound, location, page, slot, extracted,
                    variant.Settings.Resolve(slot.Defaults, document.Processing)));
            }
            return new CommunityPreviewData
            {
                Profile = profile,
                Reel = entries.ToImmutable(),
                Folder = folder,
            };
        }
        catch
        {
            TryDelete(folder);
            throw;
        }
    }

    public void Dispose() => TryDelete(Folder);

    private static void SweepStale(string parent)
    {
        // Older than a day: any preview still open is long finished.
        try
        {
            if (!Directory.Exists(parent)) return;
            foreach (var directory in Directory.EnumerateDirectories(parent))
            {
                var name = Path.GetFileName(directory);
                if (name.Length == 32 && name.All(char.IsAsciiHexDigit)
                    && Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-1))
                    TryDelete(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

// The real overlay module, fed a profile that is not installed. Every slot of
// the chosen Page is offered; the one playing now is marked.
internal static class CommunityPreviewOverlay
{
    internal static OverlayView View(
        Profile8Document full, PageDocument page, Guid? playingSlot, long sequence,
        Func<Binding, string> label)
    {
        // The Tactical navigation binding is used only when the profile's
        // persisted style and pointer visibility ask for it, exactly as a live
        // show does.
        var tactical = full is { Appearance.SelectedStyle: OverlayStyle.Tactical,
                                 Behavior.Visibility: OverlayVisibility.OnDemand,
                                 Behavior.TacticalMouseEnabled: true };
        var profile = full.Content;
        var slots = page.Slots.Select((slot, index) =>
        {
            var binding = profile.PositionBindings.GetValueOrDefault(index + 1);
            return new OverlaySlot(slot.Id, slot.Label, index + 1, label(binding), binding, []);
        }).ToImmutableArray();
        var next = tactical ? OverlayKeyBindings.Tactical(profile).Navigation
                            : profile.NextPageBinding;
        var playingIndex = playingSlot is { } id
            && slots.Any(s => s.SlotId == id) ? id : (Guid?)null;
        var owner = playingIndex is { } slot
            ? ImmutableArray.Create(new GameplayOwnerPresentation(
                new SlotTarget(profile.Id, new PageLocalLocation(page.Id), slot),
                sequence, sequence, null, ImmutableCollectionsMarshal.AsImmutableArray([Guid.NewGuid()]),
                [], [], [], null, null, null))
            : ImmutableArray<GameplayOwnerPresentation>.Empty;
        var gameplay = new GameplayPresentation(
            sequence, sequence, profile.Id, page.Id, owner, [], null);
        return new OverlayView(sequence, sequence, profile.Id, profile.Revision, profile.Name,
            page.Id, page.Name, Array.IndexOf(profile.Pages.ToArray(), page) + 1, profile.Pages.Length,
            sequence, slots, label(next), full.Appearance, false, OverlayEligibility.Eligible,
            AppearanceEditorEligibility.HostUnavailable, [], false, false, null, false, true,
            OverlayHostAvailability.Unavailable, true, null, null, null,
            new Durability(null, 0, 0, null, null, null, null,
                SaveState.NoProfile, null), gameplay, owner, []) {
            ContentPublicationSequence = sequence,
            NavigationBindingIdentity = next,
            // One renderer serves the thumbnail and the board: it is sized by
            // every Page, so flicking between them cannot reflow the frame.
            SizingPages = full.Appearance.SelectedStyle != OverlayStyle.Tactical || profile.Pages.Length < 2
                ? [] : [.. profile.Pages.Select(p =>
                    new OverlaySizingPage(p.Name, p.Slots.Select((slot, index) =>
                    {
                        var binding = profile.PositionBindings.GetValueOrDefault(index + 1);
                        return new OverlaySlot(slot.Id, slot.Label, index + 1, label(binding),
                            binding, []);
                    }).ToImmutableArray()))],
            VisibilityPreference = OverlayVisibility.AlwaysVisible,
        };
    }
}

// Community sounds are set by their author; a preview must not go louder than
// a fixed peak, so a sound whose peak is over the cap is brought down to it,
// and then by the preview volume.
internal sealed class CommunityPreviewRenderer(ILocalAudioRenderer inner) : ILocalAudioRenderer
{
    internal const float PeakCap = 0.25118864f; // -12 dBFS in linear

    private double volume = 1;
    internal double Volume
    {
        get => volume;
        set => volume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;
    }

    internal float LastGain { get; private set; } = 1;
    internal float LastPeak { get; private set; }

    internal static float Gain(float peak, double volume)
        => (float)Math.Clamp((peak > PeakCap ? PeakCap / peak : 1) * Math.Clamp(volume, 0, 1), 0, 1);

    public ILocalRenderPlayback Start(string id, ProcessedPcm source, LocalOutputPreference output)
    {
        float peak = 0;
        foreach (var sample in source.Samples.Span) if (Math.Abs(sample) > peak) peak = Math.Abs(sample);
        var gain = Gain(peak, volume);
        var samples = new float[source.Samples.Length];
        for (var i = 0; i < source.Samples.Length; i++) samples[i] = source.Samples.Span[i] * gain;
        LastPeak = peak;
        LastGain = gain;
        return inner.Start(id, source with { Samples = samples }, output);
    }
}

// The only gameplay sink the preview builds has nothing at the other end;
// should a trigger ever reach it, it fails.
internal sealed class CommunityPreviewUnavailableGameplay : NorreVio.Audio.IPcmConsumer
{
    public Task ConsumeAsync(NorreVio.Audio.ControlledPlayback playback, CancellationToken cancellation)
        => Task.FromException(new InvalidOperationException("Gameplay output is not part of the Community preview."));
}
