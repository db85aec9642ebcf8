/*
 * Checks ConfigurationValidation, Profile8Validation and Settings3Validation on documents built in
 * code. The binding tests place keys at numbered positions and read back conflict pairs and their
 * action names. The Profile8 tests start from one valid profile and use with-expressions to change
 * a single field per diagnostic. The settings test lowers the schema revision until exactly one
 * feature is too new for it.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Tests.Core;

public class ConfigurationValidationTests
{
    /// <summary>
    /// Two distinct keys; the tests rely only on whether bindings are equal.
    /// </summary>
    static readonly Binding KeyA = new(0x1E);
    static readonly Binding KeyB = new(0x30);

    /// <summary>
    /// Builds a profile with no pages whose position bindings come from the pairs;
    /// ToImmutableDictionary throws on a repeated position, so each call uses distinct positions.
    /// </summary>
    static ProfileDocument Profile(params (int Position, Binding Binding)[] positions) =>
        new(Guid.NewGuid(), 1, "Profile", [], positions.ToImmutableDictionary(p => p.Position, p => p.Binding));

    [Fact]
    public void Distinct_bindings_have_no_conflict_and_a_shared_key_is_reported_once_per_pair()
    {
        var settings = ApplicationSettings.Empty;

        Assert.Empty(ConfigurationValidation.BindingConflicts(Profile((1, KeyA), (2, KeyB)), settings));

        // The same key at two positions gives exactly one conflict; sorting the positions makes
        // the check independent of which side is Assignment.
        var conflict = Assert.Single(ConfigurationValidation.BindingConflicts(Profile((1, KeyA), (2, KeyA)), settings));
        Assert.Equal([1, 2], new[] { conflict.Assignment.Position!.Value, conflict.Other.Position!.Value }.Order());
        // StructuralError reports the same duplicate as a message.
        Assert.Equal("Exact duplicate binding; use reviewed global takeover for Profile conflicts.",
            ConfigurationValidation.StructuralError(Profile((1, KeyA), (2, KeyA)), settings));
    }

    [Fact]
    public void A_global_shortcut_on_a_position_key_conflicts()
    {
        var settings = ApplicationSettings.Empty with
        {
            Bindings = ImmutableDictionary<GlobalAction, Binding>.Empty.Add(GlobalAction.StopPlayback, KeyA)
        };

        // A global StopPlayback shortcut on KeyA conflicts with position 3 on KeyA, across profile
        // and application settings.
        var conflict = Assert.Single(ConfigurationValidation.BindingConflicts(Profile((3, KeyA)), settings));
        Assert.Equal("Position 3", conflict.Assignment.Action);
        Assert.Equal("Global StopPlayback", conflict.Other.Action);
    }

    [Fact]
    public void The_tactical_next_page_key_may_repeat_the_page_navigation_binding_but_not_a_position()
    {
        var settings = ApplicationSettings.Empty;
        // KeyB serves as both NextPageBinding and the tactical next-page key, and this is allowed.
        var shared = Profile() with { NextPageBinding = KeyB, TacticalKeys = new TacticalKeyBindings(null!, KeyB) };
        // The same tactical key, now also bound at position 1, gives exactly one conflict.
        var clash = Profile((1, KeyB)) with { TacticalKeys = new TacticalKeyBindings(null!, KeyB) };

        Assert.Empty(ConfigurationValidation.BindingConflicts(shared, settings));
        var conflict = Assert.Single(ConfigurationValidation.BindingConflicts(clash, settings));
        // Either side of the pair may hold the tactical key, so both action names are searched.
        Assert.Contains("Tactical next Page key", new[] { conflict.Assignment.Action, conflict.Other.Action });
    }
}

public class Profile8ValidationTests
{
    /// <summary>
    /// Builds one valid profile: an Ogg Opus asset owned by the profile, a random slot with gain
    /// 0.8 holding one variant, a binding at position 1, the Tactical overlay style, and on-demand
    /// visibility with a 2500 ms timeout.
    /// </summary>
    static Profile8Document MadeUp()
    {
        var profileId = Guid.NewGuid();
        var assetId = Guid.NewGuid();
        var asset = new AssetReference(ManagedAudioPath.For(assetId, ManagedAudioFormat.OggOpus), 1)
        {
            OwnerProfileId = profileId,
            AssetId = assetId
        };
        var slot = new SlotDocument(Guid.NewGuid(), "Horn", SelectionMode.Random, new GainSettings(0.8f),
            [new VariantDocument(Guid.NewGuid(), "Long horn", asset, new VariantSettings(0.5f))]);
        var content = new ProfileDocument(profileId, 4, "Made up", [new PageDocument(Guid.NewGuid(), "Page 1", [slot])],
            ImmutableDictionary<int, Binding>.Empty.Add(1, new Binding(0x02)), new Binding(0x31, Modifiers.Control));
        return new Profile8Document(content, AppearancePresets.Create() with { SelectedStyle = OverlayStyle.Tactical }, null!,
            new ProfileBehavior(OverlayVisibility.OnDemand, 2500, true));
    }

    [Fact]
    public void A_complete_made_up_profile_is_valid_and_its_tactical_mouse_is_eligible()
    {
        var profile = MadeUp();

        // The profile has no structural diagnostic, and its tactical mouse is
        // configuration-eligible.
        Assert.Null(Profile8Validation.StructuralDiagnostic(profile));
        Assert.Equal(TacticalMouseConfigurationStatus.ConfigurationEligible, Profile8Validation.AssessTacticalMouse(profile).Status);
    }

    [Fact]
    public void Invalid_behavior_and_foreign_assets_are_refused_with_their_path()
    {
        var profile = MadeUp();
        // A zero on-demand timeout is reported under its field path and also makes the tactical
        // mouse assessment InvalidProfile.
        var timeout = profile with { Behavior = profile.Behavior with { OnDemandTimeoutMilliseconds = 0 } };
        var variant = profile.Content.Pages[0].Slots[0].Variants[0];
        // Rebuilds the nested page, slot and variant lists so that only the asset's owner changes,
        // to an unrelated profile id.
        var foreign = profile with
        {
            Content = profile.Content with
            {
                Pages = [profile.Content.Pages[0] with
                {
                    Slots = [profile.Content.Pages[0].Slots[0] with
                    {
                        Variants = [variant with { Asset = variant.Asset with { OwnerProfileId = Guid.NewGuid() } }]
                    }]
                }]
            }
        };

        Assert.Equal("behavior.onDemandTimeoutMilliseconds", Profile8Validation.StructuralDiagnostic(timeout)?.Path);
        Assert.Equal(TacticalMouseConfigurationStatus.InvalidProfile, Profile8Validation.AssessTacticalMouse(timeout).Status);
        Assert.Equal("Invalid Variant configuration.", Profile8Validation.StructuralDiagnostic(foreign)?.Message);
    }
}

public class Settings3ValidationTests
{
    [Fact]
    public void Current_settings_pass_and_features_newer_than_the_schema_are_refused()
    {
        // Revision 7 with every feature set passes both validators.
        var current = ApplicationSettings.Empty with
        {
            SettingsSchemaRevision = 7,
            Bindings = ImmutableDictionary<GlobalAction, Binding>.Empty.Add(GlobalAction.ToggleActiveProfile, new Binding(0x3B)),
            LanguagePreference = "de-DE",
            PreventCommandKeyDelivery = true,
            LastActiveProfileId = Guid.NewGuid(),
            OverlayLocal = new OverlayLocalPreferences(new PreferredMonitor(@"\\?\DISPLAY#ABC#1"), TopmostStrategy.Event)
        };

        Assert.Null(Settings3Validation.Error(current));
        Assert.Null(ConfigurationValidation.Error(current));
        // Revision 4, with language at auto and command-key prevention off, isolates Toggle Active
        // Profile, which needs revision 5.
        Assert.Equal("Toggle Active Profile requires Settings5; historical action contracts remain unchanged.",
            Settings3Validation.Error(current with { SettingsSchemaRevision = 4, LanguagePreference = "auto", PreventCommandKeyDelivery = false }));
        // Revision 5 keeps de-DE but drops command-key prevention, so the language preference is
        // the one error.
        Assert.Equal("Language preference requires Settings6.",
            Settings3Validation.Error(current with { SettingsSchemaRevision = 5, PreventCommandKeyDelivery = false }));
        // A monitor path with surrounding spaces is refused, because it must be exact or null.
        Assert.Equal("Preferred monitor requires an exact opaque device path, or null.",
            Settings3Validation.Error(current with { OverlayLocal = new OverlayLocalPreferences(new PreferredMonitor(" padded "), TopmostStrategy.Event) }));
    }
}
