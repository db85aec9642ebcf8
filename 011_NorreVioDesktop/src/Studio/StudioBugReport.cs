using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// One captured Studio snapshot that a bug report is composed from: the current issues, the environment
/// mode and the read-only diagnostics. Identifiers pass through a per-report alias and the names the user
/// chose (Profiles, pages, slots, variants, endpoints) are replaced wherever they appear.
/// </summary>
internal sealed class StudioBugReport
{
    internal const string Schema = "norrevio.bug-report/2";
    private static readonly Lazy<BugReportProduct> current = new(Current);
    private readonly StudioCurrentIssue[] issues;
    private readonly string mode;
    private readonly string[] sensitive;
    private readonly BugReportProduct product;
    private readonly Func<Func<string, string>, IEnumerable<BugReportObservation>> observations;

    internal StudioBugReport(StudioCurrentIssue[] issues, string mode, IEnumerable<string> sensitiveNames,
        BugReportProduct? product, Func<Func<string, string>, IEnumerable<BugReportObservation>> observations)
    {
        this.issues = issues;
        this.mode = mode;
        sensitive = sensitiveNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal)
            .OrderByDescending(name => name.Length).ToArray();
        this.product = product ?? current.Value;
        this.observations = observations;
    }

    internal int IssueCount => issues.Length;

    internal BugReportProduct Product => product;

    internal BugReport Compose(string description, string reproduction, string contact, BugReportAttachment[] attachments)
    {
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        string Alias(string value)
        {
            if (!aliases.TryGetValue(value, out var alias))
                aliases[value] = alias = "#" + (aliases.Count + 1).ToString(CultureInfo.InvariantCulture);
            return alias;
        }
        string Redact(string text)
        {
            foreach (var name in sensitive)
                text = text.Replace(name, "[" + Alias(name) + "]", StringComparison.Ordinal);
            return text;
        }
        return new BugReport(
            Schema,
            Guid.NewGuid().ToString("D"),
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            product,
            mode,
            description,
            reproduction,
            contact,
            issues.Select(i => new BugReportIssue(i.Id, i.Category, i.Severity.ToString(), i.Destination.ToString(),
                Alias(i.AffectedItem), Redact(i.Problem), Redact(i.Impact), Redact(i.Resolution), Redact(i.TechnicalDetails))).ToArray(),
            observations(Alias).Select(o => o with { Value = Redact(o.Value) }).ToArray(),
            attachments);
    }

    /// <summary>The exact JSON form of a composed report.</summary>
    internal static byte[] Serialize(BugReport report) => Wire.Encode(report);

    private static BugReportProduct Current()
    {
        var desktop = typeof(StudioBugReport).Assembly;
        var informational = desktop.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? desktop.GetName().Version?.ToString() ?? "0.0.0";
        var plus = informational.IndexOf('+');
        return new BugReportProduct(
            "NorreVio",
            plus < 0 ? informational : informational[..plus],
            plus < 0 ? "unavailable" : informational[(plus + 1)..],
            Digest(desktop),
            Digest(typeof(NorreVio.Localization.LocalizationService).Assembly));
    }

    private static string Digest(Assembly assembly)
    {
        try
        {
            if (assembly.Location.Length == 0) return "unavailable";
            using var file = File.OpenRead(assembly.Location);
            return Convert.ToHexString(SHA256.HashData(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "unavailable";
        }
    }
}
