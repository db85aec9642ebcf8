/*
 * NorreVio.ProductHost: runs one reviewed protected Engine operation with the user's UAC consent.
 * ProductEngineDispatch prepares the operation package <operations>/p05-<id> (manifest.json with its .sha256,
 * token.json, selection.json) and starts this host with `--manifest p05-<id>`. The host checks the manifest and the
 * files it pins, runs the worker its catalog names (NorreVio.Desktop.exe --p05-engine-worker ...) elevated, and writes
 * what became of it to <operations>/p05-<id>/host/result.json, which ProductEngineDispatch reads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorreVio.ProductHost;

internal static class Program
{
    const string CatalogName = "NorreVio.ProductHost.catalog.json";
    const int UacCancelled = 1223;
    static readonly Regex OperationName = new("^p05-[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    static readonly string MachineRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorreVio");
    static readonly string OperationsRoot = Path.Combine(MachineRoot, "Operations");
    static readonly string EvidenceRoot = Path.Combine(MachineRoot, "Evidence");

    sealed record Manifest(int Version, string Id, string OperationId, string Kind, bool Recovery, string[] Endpoints,
        string TokenSha256, string SelectionSha256, string EngineHash, bool StructuralMutation, int ServiceControls,
        int UnrelatedProcessControls, string Authority);

    sealed record Catalog(string Class, string Worker, string[] Arguments, bool Uac);

    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--manifest" || !OperationName.IsMatch(args[1]))
        {
            Console.Error.WriteLine("Usage: NorreVio.ProductHost --manifest p05-<operation>");
            return 2;
        }
        var operation = args[1];
        var package = Path.Combine(OperationsRoot, operation);
        var receipt = Path.Combine(package, "host");
        if (!Directory.Exists(package) || Directory.Exists(receipt))
        {
            Console.Error.WriteLine("The operation package is absent or was already dispatched; no replay.");
            return 2;
        }
        Directory.CreateDirectory(receipt);
        try
        {
            var manifestPath = Path.Combine(package, "manifest.json");
            var manifestBytes = File.ReadAllBytes(manifestPath);
            Need(Hash(manifestBytes) == File.ReadAllText(manifestPath + ".sha256").Trim().ToLowerInvariant(), "The manifest differs from its pin.");
            var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes) ?? throw new IOException("The manifest is empty.");
            Need(manifest.Version == 1 && manifest.Id == operation && "p05-" + manifest.OperationId == operation
                && manifest.ServiceControls == 0 && manifest.UnrelatedProcessControls == 0, "The manifest does not name this operation.");
            var token = Path.Combine(package, "token.json");
            var selection = Path.Combine(package, "selection.json");
            Need(Hash(File.ReadAllBytes(token)) == manifest.TokenSha256 && Hash(File.ReadAllBytes(selection)) == manifest.SelectionSha256,
                "The reviewed token or selection differs from the manifest.");
            var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, CatalogName)))
                ?? throw new IOException("The product host catalog is empty.");
            var worker = Path.Combine(AppContext.BaseDirectory, catalog.Worker);
            Need(File.Exists(worker), "The registered worker is absent: " + worker);
            var execution = Path.Combine(EvidenceRoot, operation, "execution");
            var info = new ProcessStartInfo(worker)
            {
                UseShellExecute = true,
                Verb = catalog.Uac ? "runas" : "",
                WorkingDirectory = AppContext.BaseDirectory,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            foreach (var argument in catalog.Arguments) info.ArgumentList.Add(argument);
            foreach (var argument in new[] { selection, token, execution }) info.ArgumentList.Add(argument);
            if (manifest.Recovery) info.ArgumentList.Add("--recovery");
            foreach (var argument in new[] { "--expect-sha256", manifest.TokenSha256, manifest.SelectionSha256 }) info.ArgumentList.Add(argument);
            Process child;
            try
            {
                child = Process.Start(info) ?? throw new IOException("The worker did not start.");
            }
            catch (Win32Exception error) when (error.NativeErrorCode == UacCancelled)
            {
                Result(receipt, new { status = "NOT_EXECUTED", reason = "UAC_CANCELLED", operation });
                return 0;
            }
            using (child)
            {
                child.WaitForExit();
                Result(receipt, new { status = "CHILD_COMPLETED_REVIEW_ITS_RECEIPTS", exit = child.ExitCode, operation, execution });
            }
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or Win32Exception or ArgumentException)
        {
            Result(receipt, new { status = "REJECTED", reason = error.Message, operation });
            return 1;
        }
    }

    static void Need(bool value, string reason)
    {
        if (!value) throw new IOException(reason);
    }

    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    static void Result(string receipt, object value) =>
        File.WriteAllText(Path.Combine(receipt, "result.json"), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
}
