/*
 * Keeps a JSON receipt for each cover-worker operation and uses it to retire that operation's
 * AppContainer profile. Save serializes a receipt, hands it to the document store with a check
 * against the prior receipt, then rereads the file to confirm the bytes. Read deserializes
 * strictly and rejects malformed receipts. Recover reads the receipt and refuses cleanup while a
 * recorded process still runs or creation was never recorded. Otherwise it deletes the profile and
 * saves a retired copy of the receipt.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Cover.Windows;

/// <summary>
/// A zero process id means no process was recorded, and Alive treats it as absent. Each creation
/// value is compared against the process start time expressed as a UTC file time.
/// </summary>
internal sealed record CoverWorkerReceipt(
    int FormatVersion,
    Guid OperationId,
    string WorkerSha256,
    int BrokerId = 0,
    long BrokerCreation = 0,
    int DecoderId = 0,
    long DecoderCreation = 0,
    bool CreationObserved = false,
    bool Retired = false,
    string? Diagnosis = null);

internal sealed class CoverWorkerReceipts
{
    /// <summary>
    /// Disallowing unmapped members makes Read reject files with extra properties instead of
    /// silently ignoring them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
    };
    private string Root;
    private readonly DocumentFiles files;

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeleteAppContainerProfile(string name);

    public CoverWorkerReceipts(string root)
    {
        Root = root;
        files = new(Root);
    }

    /// <summary>
    /// For example, an operation whose Guid has all digits 1 maps to
    /// worker-operations/11111111111111111111111111111111.json, because the "N" format drops the
    /// hyphens.
    /// </summary>
    private string PathOf(Guid operation) =>
        Path.Combine(Root, "worker-operations", operation.ToString("N") + ".json");

    /// <summary>
    /// The replacementApplied lambda returns true only when a previous receipt exists and the
    /// supplied bytes equal that receipt serialized with the same options. A null previous is the
    /// only case passed with allowMissing set.
    /// </summary>
    internal async Task Save(CoverWorkerReceipt? previous, CoverWorkerReceipt next)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(next, Json);
        string path = PathOf(next.OperationId);
        var write = await files.Write(path, expectedVersion: 1,
            replacementApplied: expected => previous is not null &&
                ((ReadOnlySpan<byte>)expected).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(previous, Json)),
            bytes: () => bytes, allowMissing: previous is null)
            .ConfigureAwait(false);
        // Verification rereads the file and compares it with the bytes just produced, so a
        // mismatch throws whatever outcome Write reported.
        if (!((ReadOnlySpan<byte>)await files.ReadBytes(path).ConfigureAwait(false))
            .SequenceEqual(bytes))
        {
            throw ExceptionPresentation.Attach(
                new IOException("Worker resource receipt not verified: " + write.Outcome),
                PresentationText.Text("Cover.Worker.ReceiptUnverified",
                    "Worker resource receipt not verified: " + write.Outcome,
                    write.Outcome.ToString()));
        }
    }

    internal async Task<CoverWorkerReceipt> Read(Guid operation)
    {
        CoverWorkerReceipt receipt =
            JsonSerializer.Deserialize<CoverWorkerReceipt>(
                await files.ReadBytes(PathOf(operation)).ConfigureAwait(false), Json)
            ?? throw ExceptionPresentation.Attach(
                new IOException("Missing worker receipt."),
                PresentationText.Text("Cover.Worker.MissingReceipt",
                    "Missing worker receipt."));
        // The digest must be exactly 64 characters drawn only from 0-9 and uppercase A-F, so
        // lowercase hex is rejected. An observed creation also requires a nonzero decoder id with
        // a positive creation time.
        if (receipt.FormatVersion != 1 || receipt.OperationId != operation || operation == Guid.Empty
            || receipt.WorkerSha256.Length != 64
            || receipt.WorkerSha256.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") >= 0
            || receipt.BrokerId < 0 || receipt.DecoderId < 0
            || (receipt.CreationObserved && (receipt.DecoderId == 0 || receipt.DecoderCreation <= 0)))
        {
            throw ExceptionPresentation.Attach(
                new IOException("Invalid worker resource receipt."),
                PresentationText.Text("Cover.Worker.InvalidReceipt",
                    "Invalid worker resource receipt."));
        }
        return receipt;
    }

    /// <summary>
    /// Matching the start time as well as the pid keeps a reused pid belonging to a later process
    /// from counting as alive. Lookup failures of the three caught kinds all count as not alive.
    /// </summary>
    private static bool Alive(int pid, long creation)
    {
        if (pid == 0) return false;
        try
        {
            using Process candidate = Process.GetProcessById(pid);
            return candidate.StartTime.ToUniversalTime().ToFileTimeUtc() == creation
                && !candidate.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    internal async Task<CoverCodecResult> Recover(Guid operation)
    {
        try
        {
            CoverWorkerReceipt receipt = await Read(operation).ConfigureAwait(false);
            // An already retired receipt returns success without touching the profile again, so
            // repeated recovery is harmless.
            if (receipt.Retired)
                return new(CoverFailure.None, null, null, null);
            if (Alive(receipt.BrokerId, receipt.BrokerCreation)
                || Alive(receipt.DecoderId, receipt.DecoderCreation))
                return CoverResultPresentation.Codec(
                    new(CoverFailure.Ambiguous, null,
                        "Exact operation process remains active; no competing cleanup.", null),
                    "Cover.Worker.ActiveProcess");
            // Without an observed creation, the name derived from the operation is not treated as
            // permission to delete.
            if (!receipt.CreationObserved)
                return CoverResultPresentation.Codec(
                    new(CoverFailure.Ambiguous, null,
                        "Creation was not durably observed. Prepared name is not deletion authority; receipt retained.", null),
                    "Cover.Worker.CreationUnobserved");
            // Unlike the receipt path, this name uses the "D" format, which keeps the hyphens in
            // the Guid.
            int result = DeleteAppContainerProfile(
                "NorreVio.Cover." + operation.ToString("D"));
            // Non-negative results and this one specific code both proceed to retirement, while
            // any other negative result leaves the receipt unretired.
            if (result < 0 && result != unchecked((int)0x80070002))
            {
                return CoverResultPresentation.Codec(
                    new(CoverFailure.Ambiguous, null,
                        "Owned AppContainer retirement unresolved: " + result, null),
                    "Cover.Worker.RetirementUnresolved",
                    result.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // The current receipt is passed as previous, and the with-expression keeps every other
            // field unchanged.
            await Save(receipt, receipt with
            {
                Retired = true,
                Diagnosis = "Exact processes absent; owned AppContainer cleanup acknowledged.",
            }).ConfigureAwait(false);
            return new(CoverFailure.None, null, null, null);
        }
        catch (Exception unavailable) when (unavailable is not OutOfMemoryException)
        {
            return CoverResultPresentation.Codec(
                new(CoverFailure.Ambiguous, null, unavailable.Message, null),
                ExceptionPresentation.For(unavailable));
        }
    }
}
