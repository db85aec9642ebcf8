/*
 * Scans the product's C# sources for localization keys written as string literals and fails if any
 * of them lacks an English entry. Each regular expression in Calls recognises one call form and
 * captures its literal. Helpers that add a namespace get that prefix put in front. Only results
 * shaped like dotted keys are kept, in an ordinal sorted set, so repeats across files collapse.
 * Each key is then looked up through TextOrCanonical with a sentinel as the canonical text.
 */
using System.Text.RegularExpressions;
using NorreVio.Localization;

namespace NorreVio.Tests.Localization;

public class StringTableCoverageTests
{
    /// <summary>
    /// Begins with a NUL character, so no real table entry can equal it. Getting it back means the
    /// key has no entry.
    /// </summary>
    private const string Missing = "\u0000missing";

    // Call forms that name a key literally, with the prefix their helper puts in front of it.
    private static readonly (Regex Pattern, string Prefix)[] Calls =
    [
        (new(@"\bLoc\.Text\(\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\bLoc\.Bind\(\s*[^,;]+,\s*[^,;]+,\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\bnew\s+(?:NorreVio\.Localization\.)?Localized(?:Count)?Message\(\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\b(?:Current|localization)\.(?:Text|Count)\(\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\bUserMessage\.Text\(\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\b(?:PresentationText|IssueCopy)\.Text\(\s*""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\bWorkspaceText\.(?:T|Count)\(\s*""([^""]+)""(?!\s*\+)"), "Workspace."),
        (new(@"\bProfileText\.(?:T|Count)\(\s*""([^""]+)""(?!\s*\+)"), "Profiles."),
        (new(@"\bPortabilityText\.(?:T|C)\(\s*""([^""]+)""(?!\s*\+)"), "Portability."),
        (new(@"\bMicrophoneText\.T\(\s*""([^""]+)""(?!\s*\+)"), "Microphones."),
        (new(@"\bImportRepairText\.T\(\s*""([^""]+)""(?!\s*\+)"), "ImportRepair."),
        (new(@"(?<=\b(?:Outcome|new\s+ReportingPresentationToken)\((?:[^,;()]*[?:])?\s*)""([^""]+)""(?!\s*\+)"), ""),
        (new(@"\bReportingPresentation\.Attach(?:<\w+>)?\([^;]*?,\s*""([A-Z][A-Za-z0-9]*(?:\.[A-Za-z0-9_]+)+)""\s*[,)]"), ""),
    ];

    /// <summary>
    /// The first segment starts with a capital letter and is followed by at least one dot segment.
    /// For example, "Workspace.SlotBreadcrumb" passes, while "Drums" or "workspace.x" do not. This
    /// drops captured literals that are not keys.
    /// </summary>
    private static readonly Regex KeyShape = new(@"^[A-Z][A-Za-z0-9]*(\.[A-Za-z0-9_]+)+$");

    [Fact]
    public void Every_key_literal_the_sources_name_has_an_english_entry()
    {
        // Walks up from the test binaries' folder to the one holding NorreVio.sln. If no such
        // folder exists, root ends as null and the assertion reports it.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "NorreVio.sln"))) root = root.Parent;
        Assert.NotNull(root);

        var named = new SortedSet<string>(StringComparer.Ordinal);
        // Only these project folders are scanned.
        foreach (var part in new[] { "002_NorreVioReportingClient", "004_NorreVioCore", "006_NorreVioLocalizationWpf", "008_NorreVioReportingContracts", "011_NorreVioDesktop", "012_NorreVioOverlay" })
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, part), "*.cs", SearchOption.AllDirectories))
            {
                // Skips files under obj folders, which hold build-generated sources.
                if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
                var source = File.ReadAllText(file);
                // Each pattern runs over the whole file text, so a call broken across lines still
                // matches where \s* allows. The (?!\s*\+) lookahead skips literals that are
                // concatenated into a longer key.
                foreach (var (pattern, prefix) in Calls)
                    foreach (Match match in pattern.Matches(source))
                        if (KeyShape.IsMatch(prefix + match.Groups[1].Value))
                            named.Add(prefix + match.Groups[1].Value);
            }
        }

        var service = new LocalizationService();
        var missing = named.Where(key => service.TextOrCanonical(key, Missing) == Missing).ToArray();

        // The lower bound keeps the empty-missing check from passing on a scan that found almost
        // nothing, for example after project folders are renamed.
        Assert.True(named.Count > 500, $"only {named.Count} key literals found");
        Assert.Empty(missing);
    }
}
