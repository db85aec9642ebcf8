/*
 * Stand-in for the NorreVio reporting and community service: the HTTPS API under /reporting/v1/ that
 * the desktop reporting client (002_NorreVioReportingClient) speaks -- device tokens, bug reports
 * uploaded in chunks with their receipts, the "My reports" support inbox, and Community (listing,
 * covers, previews, package downloads, publications, withdrawal). It listens on loopback HTTPS with a
 * self-signed certificate, stores what it receives (state in memory, bytes under --data) and checks
 * every hash. It refuses every beta invitation: it enrols no device by itself.
 *
 *   dotnet run --project stubs/ReportingService -- --urls https://127.0.0.1:5443 [--data DIR]
 *       [--certificate FILE.pfx] [--audience NAME] [--notice VERSION] [--trust]
 *
 * DIR defaults to TEMP/norrevio-reporting-service, the certificate to DIR/service.pfx (made on first
 * start, kept after). At start it writes DIR/beta-reporting.json (schema /2, localhost mode) to put
 * beside the program; --trust adds the certificate to the current user's root store, which is how the
 * client, validating the server certificate the ordinary way, comes to trust it.
 */
namespace NorreVio.ReportingService;

public static class Program
{
    public const string DefaultAudience = "norrevio-beta", DefaultNotice = "f16-beta-1";

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback)
        {
            var at = Array.IndexOf(args, "--" + name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }
        var data = Path.GetFullPath(Option("data", Path.Combine(Path.GetTempPath(), "norrevio-reporting-service")));
        var store = new ReportingStore(data, Option("audience", DefaultAudience), Option("notice", DefaultNotice));
        var certificate = ServiceCertificate.LoadOrCreate(Path.GetFullPath(Option("certificate", Path.Combine(data, "service.pfx"))));
        if (args.Contains("--trust")) ServiceCertificate.Trust(certificate);
        var app = ServiceApp.Build([.. args.Where(a => a != "--trust")], store, certificate);
        await app.StartAsync();
        var endpoint = ServiceApp.Endpoints(app)[0];
        var configuration = Path.Combine(data, "beta-reporting.json");
        await File.WriteAllBytesAsync(configuration, AccessFile(endpoint, store));
        Console.WriteLine($"Reporting stand-in on {endpoint}reporting/v1/ (certificate {certificate.Thumbprint}); configuration: {configuration}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>beta-reporting.json (schema /2) pointing the program at this service in localhost mode.</summary>
    public static byte[] AccessFile(Uri endpoint, ReportingStore store) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = "norrevio.f16.desktop-reporting/2",
        enabled = true,
        defaultMode = "localhost",
        endpoints = new { localhost = new Uri(endpoint, "/reporting/v1/").AbsoluteUri, @public = (string?)null },
        audience = store.Audience,
        noticeVersion = store.NoticeVersion
    }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
}
