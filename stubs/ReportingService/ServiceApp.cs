using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace NorreVio.ReportingService;

/// <summary>Builds the HTTPS host: Kestrel with the given certificate, the routes under /reporting/v1/.</summary>
public static partial class ServiceApp
{
    public const string DefaultUrl = "https://127.0.0.1:5443";

    public static WebApplication Build(string[] args, ReportingStore store, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = store.Root });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup("/reporting/v1");
        MapReporting(api, store);
        MapSupport(api, store);
        MapCommunity(api, store);
        app.MapFallback((HttpContext c) => Error(404, "not_found"));
        return app;
    }

    /// <summary>The bound addresses, once started; each must be https on loopback.</summary>
    public static Uri[] Endpoints(WebApplication app)
    {
        var bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToArray();
        foreach (var uri in bound)
            if (uri.Scheme != "https" || !(uri.IsLoopback || IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
                throw new InvalidOperationException("The reporting stand-in listens on loopback HTTPS only: " + uri);
        return bound;
    }

    internal static IResult Error(int status, string code) =>
        Results.Json(new Dictionary<string, string> { ["code"] = code }, Json.Reply, statusCode: status);

    internal static IResult Reply<T>(T value, int status = 200) => Results.Json(value, Json.Reply, statusCode: status);

    /// <summary>The whole request body, or null past <paramref name="maximum"/> bytes.</summary>
    internal static async Task<byte[]?> Body(HttpContext c, int maximum)
    {
        if (c.Request.ContentLength > maximum) return null;
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await c.Request.Body.ReadAsync(buffer, c.RequestAborted)) > 0)
        {
            if (output.Length + read > maximum) return null;
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    internal static string? Header(HttpContext c, string name) =>
        c.Request.Headers.TryGetValue(name, out var value) && value.Count == 1 ? value[0] : null;

    internal static bool IsId(string? value) =>
        Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty && id.ToString("D") == value;

    internal static bool IsHash(string? value) =>
        value is { Length: 64 } && value.All(ch => ch is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>The bearer token's grant; a missing or unknown token, an expired one or a removed device is refused.</summary>
    internal static Grant? Caller(ReportingStore store, HttpContext c, out IResult error)
    {
        error = Error(401, "authentication_required");
        var header = Header(c, "Authorization");
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        if (!store.Tokens.TryGetValue(header["Bearer ".Length..], out var grant)) return null;
        if (!store.Devices.TryGetValue(grant.Device, out var device) || device.TesterId != grant.Tester) return null;
        if (grant.Expires <= DateTimeOffset.UtcNow)
        {
            error = Error(401, "credential_expired");
            return null;
        }
        return grant;
    }
}
