/*
 * Checks the localization service through its public calls. It covers English text with arguments,
 * plural counts and nested count messages, the fallbacks for unknown keys, and how ApplyPreference
 * resolves a language and announces the change. Each test builds its own LocalizationService. The
 * culture test saves CurrentUICulture and restores it around its work.
 */
using System.ComponentModel;
using System.Globalization;
using NorreVio.Localization;

namespace NorreVio.Tests.Localization;

public class LocalizationServiceTests
{
    [Fact]
    public void A_key_with_arguments_renders_its_english_text_with_nested_messages()
    {
        var service = new LocalizationService();
        // Fixes the language to English, so the expected strings do not depend on the machine's UI
        // culture.
        service.ApplyPreference("en");

        Assert.Equal("Slot Drums", service.Text("Workspace.SlotBreadcrumb", "Drums"));
        // Count picks the singular form for 1. The summary below expects the plural for 2 and 3,
        // and also for 0 ("0 independent slots").
        Assert.Equal("1 page", service.Count("Profiles.Card.Pages", 1));
        // Each nested LocalizedCountMessage is rendered with its own count before it fills its
        // slot in the summary.
        Assert.Equal(
            "2 pages · 1 page slot · 0 independent slots · 3 variants",
            service.Text(
                "Profiles.Card.WorkingSummary",
                new LocalizedCountMessage("Profiles.Card.Pages", 2),
                new LocalizedCountMessage("Profiles.Card.PageSlots", 1),
                new LocalizedCountMessage("Profiles.Card.Independent", 0),
                new LocalizedCountMessage("Profiles.Card.Variants", 3)));
        // A LocalizedCountMessage can carry further arguments after its count and render itself
        // through ToString, here with count 4 and the name "Kick".
        Assert.Equal("Variants of Kick (4)", new LocalizedCountMessage("Workspace.VariantsHeading", 4, "Kick").ToString());
    }

    [Fact]
    public void A_missing_key_falls_back_to_the_canonical_text_and_a_plain_lookup_to_the_key()
    {
        var service = new LocalizationService();

        // For an unknown key, TextOrCanonical returns the canonical text it was given and ignores
        // the extra argument 5. Plain Text and the indexer return the key itself.
        Assert.Equal("Canonical words", service.TextOrCanonical("No.Such.Key", "Canonical words", 5));
        Assert.Equal("No.Such.Key", service.Text("No.Such.Key"));
        Assert.Equal("No.Such.Key", service["No.Such.Key"]);
    }

    [Fact]
    public void ApplyPreference_resolves_the_language_bumps_the_revision_and_raises_every_change()
    {
        // CurrentUICulture is process-wide, so it is restored in finally even when an assertion
        // fails.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ar-SA");
            var service = new LocalizationService();
            var raised = new List<string?>();
            service.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            var before = service.Revision;

            service.ApplyPreference("auto");

            // No Arabic table ships, so "auto" on an Arabic system lands on English, left to right.
            Assert.Equal("en", service.CurrentLanguage);
            Assert.Equal("en", service.Culture.Name);
            Assert.False(service.IsRightToLeft);
            Assert.Equal(before + 1, service.Revision);
            // Item[] is the property name that bindings use for the indexer, so bindings to
            // service[key] refresh. One preference change raises these four names in this order.
            Assert.Equal(["Item[]", "Revision", "Culture", "IsRightToLeft"], raised);

            // Applying "en" when it is already current still bumps the revision and raises the
            // four names again, making 8 in all.
            service.ApplyPreference("en");
            Assert.Equal(before + 2, service.Revision);
            Assert.Equal(8, raised.Count);
            // English is the only catalog language, which is why "auto" resolved to it above.
            Assert.Equal(LanguageCatalog.Languages.Select(l => l.Code), ["en"]);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
