using System.Globalization;
using System.Runtime.CompilerServices;

namespace NorreVio.Reporting.Client;

/// <summary>
/// Presentation meaning for a service-owned pending-evidence disposition. The key is translated
/// at the presentation boundary, while independently authored service text can never reveal
/// whether two different service states happen to be equal.
/// </summary>
internal sealed record ReportingPresentationToken(string Key, params object?[] Arguments);

/// <summary>
/// Weak presentation metadata that deliberately does not participate in pending-report equality.
/// Two different service outcomes may have the same English fallback; the attached key is the
/// authoritative meaning for Settings and remains absent for arbitrary independent text.
/// </summary>
internal static class ReportingPresentation
{
    private static readonly ConditionalWeakTable<object, ReportingPresentationToken> values = new();

    internal static T Attach<T>(T value, ReportingPresentationToken token) where T : class
    {
        values.Add(value, token);
        return value;
    }

    internal static T Attach<T>(T value, string key, params object?[] arguments) where T : class =>
        Attach(value, new ReportingPresentationToken(key, arguments));

    internal static ReportingPresentationToken? For(object? value)
    {
        return value is not null && values.TryGetValue(value, out var token) ? token : null;
    }

    internal static T Carry<T>(object? original, T value) where T : class
    {
        var key = For(original);
        return key is null ? value : Attach(value, key);
    }

    internal static ReportingPresentationToken Join(params object?[] parts)
    {
        return new ReportingPresentationToken(string.Empty, parts);
    }

    internal static object? PendingState(string? value) => value switch
    {
        "Ready" or "Receiving" or "Cancelled" or
            "Finalizing" or "OutcomeUnknown" or
            "DiscardPending" or "RecoveryRequired" or
            "DiscardedLocally" or "Expired" or "Staging" or
            "Accepted" => new ReportingPresentationToken("Reporting.Pending." + value),
        _ => value,
    };
}

/// <summary>
/// Opaque credential lifecycle. Secrets, protected credential bytes, and Authorization headers are
/// confined to NorreVio.Reporting.Client and must never be stored in a pending report or
/// Setting. Rotation writes a pending device secret before the network operation and swaps only
/// after an authenticated success, making an interrupted rotation recoverable.
/// </summary>
internal sealed record CredentialState(
    int Version,
    string Service,
    Guid? Tester,
    Guid? Device,
    string Secret,
    string? Invitation,
    Guid Attempt,
    string? Successor,
    Guid? Rotation);

public sealed record LegacyCopyIssue(string Item, string Kind);

/// <summary>
/// Strictly user-scoped, service-bound credential store for NorreVio.Reporting.Client.
/// The identity for each service endpoint is DPAPI-protected by Windows with service-specific entropy;
/// the versioned credential state is a defense-in-depth check. Identity lifecycle operations use
/// Windows file locking.
/// </summary>
public sealed class ReportingIdentity
{
    internal static string FileName(string service) =>
        "identity-" + Wire.Hash(System.Text.Encoding.UTF8.GetBytes(service)) + ".dpapi";
    internal static byte[] EntropyFor(string service) =>
        System.Text.Encoding.UTF8.GetBytes("NorreVio.Reporting.Identity.v1/" + service);

    private readonly string root;
    private readonly ReportingApi api;
    // Marks a reauthorization that the service confirmed for a different tester, so callers can
    // recognize the condition without parsing the message.
    private const string MismatchMarker = "NorreVio.Reporting.TesterMismatch";

    public ReportingIdentity(ReportingApi api, string? root = null)
    {
        this.api = api;
        this.root = Path.GetFullPath(root ?? WindowsProtection.DefaultRoot);
    }

    private string Service => api.Configuration.ServiceKey;
    private string PathName => Path.Combine(root, FileName(Service));
    private byte[] Entropy => EntropyFor(Service);

    public bool HasProtectedCredential => File.Exists(PathName);

    /// <summary>
    /// Authoritative classification for the non-recursive tester-only reconciliation.
    /// It deliberately requires the typed client marker already emitted by lifecycle authentication.
    /// </summary>
    public static bool IsTesterMismatch(Exception error) =>
        error is InvalidDataException && error.Data.Contains(MismatchMarker);

    /// <summary>
    /// Locks and detaches only the exact newer-protected-state file. The bytes remain available for
    /// recovery, nothing is decrypted, and ordinary lifecycle reads do not consume the retry signal.
    /// The caller must have already observed the unknown-version failure; do not call before or after a
    /// possible V1 credential has been discarded by an enqueue/settlement lifecycle transition.
    /// </summary>
    public string? SetAsideUnreadableCredential()
    {
        if (!File.Exists(PathName))
        {
            return null;
        }
        using var lease = Lock();
        var alternate = PathName + ".unreadable-" +
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture);
        File.Move(PathName, alternate);
        return alternate;
    }

    public ReportingCredentialStatus CredentialStatus()
    {
        if (!File.Exists(PathName))
        {
            return ReportingCredentialStatus.None;
        }
        using var lease = Lock();
        var state = Read();
        return state.Device.HasValue ? ReportingCredentialStatus.Authorized : ReportingCredentialStatus.NewDeviceOnly;
    }

    /// <summary>
    /// Acquires the cross-process identity lease. Held only around a bounded metadata read, local pending
    /// commit, or credential lifecycle operation; never across user entry, prompts, HTTP, or backend work.
    /// </summary>
    private FileStream Lock()
    {
        WindowsProtection.Directory(root);
        var stream = WindowsProtection.Open(
            PathName + ".lock",
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        return stream;
    }

    private CredentialState Read()
    {
        var protectedBytes = WindowsProtection.Read(PathName, 16_384);
        var plaintext = WindowsProtection.Protect(protectedBytes, Entropy, true);
        try
        {
            var state = Wire.Decode<CredentialState>(plaintext);
            if (state.Version != 1 || state.Service != Service)
            {
                throw new InvalidDataException("The protected reporting identity belongs to another service.");
            }
            return state;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private void Save(CredentialState state)
    {
        var plaintext = Wire.Encode(state);
        try
        {
            var protectedBytes = WindowsProtection.Protect(plaintext, Entropy, false);
            WindowsProtection.Publish(PathName, protectedBytes);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static string Secret() => Convert.ToBase64String(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Exchange path for an installation that already holds a settled device credential. It never uses
    /// the stored invitation as a new-tester capability.
    /// </summary>
    public async Task<AccessToken> ExchangeSettledCredentialAsync(CancellationToken ct)
    {
        if (!File.Exists(PathName))
        {
            throw new InvalidOperationException("No settled reporting identity is available.");
        }
        using var lease = Lock();
        var state = Read();
        if (state.Tester == null || state.Tester == Guid.Empty || state.Device is null || state.Device == Guid.Empty ||
            state.Invitation is not null || state.Successor is not null || state.Rotation.HasValue)
        {
            throw new InvalidOperationException(
                "Open Reporting to reconcile the pending device authorization.");
        }
        var token = await api.Exchange(state.Device.Value, state.Secret, ct).ConfigureAwait(false);
        if (token.TesterId != state.Tester || token.DeviceId != state.Device || token.Token.Length != 43)
        {
            throw new InvalidDataException("The service returned a different reporting identity.");
        }
        return token;
    }

    /// <summary>
    /// Per-use lifecycle redemption. The caller supplies an invitation only when redemption is needed;
    /// it stays in the protected state until the service confirms the device, after which it is cleared.
    /// An interrupted earlier redemption is settled before a newly supplied invitation replaces it.
    /// </summary>
    public async Task<AccessToken> AuthenticateAsync(
        string? invitation, CancellationToken ct, bool newTesterAllowed = false)
    {
        using var lease = Lock();
        CredentialState state;
        if (File.Exists(PathName))
        {
            state = Read();
            if (!string.IsNullOrWhiteSpace(invitation) && invitation != state.Invitation)
            {
                ValidateInvitation(invitation);
                if (state.Device is null && state.Invitation != null)
                {
                    try
                    {
                        var interrupted = await api.Redeem(
                            state.Invitation, state.Attempt, state.Secret, ct).ConfigureAwait(false);
                        if (!newTesterAllowed && state.Tester is { } bound && interrupted.TesterId != bound)
                        {
                            // The interrupted redemption confirmed a different tester; it is not applied.
                        }
                        else
                        {
                            state = state with { Tester = interrupted.TesterId, Device = interrupted.DeviceId, Invitation = null };
                            Save(state);
                        }
                    }
                    catch (ReportingApiException ex) when (ex.Status == 401 && ex.Code == "authentication_required")
                    {
                        // The service has already removed this invitation and the first response was lost.
                        // Starting an immediate explicit replacement is the least surprising terminal resolution.
                    }
                }
                state = new CredentialState(
                    1, Service, newTesterAllowed ? null : state.Tester, null, Secret(), invitation, Guid.NewGuid(), null, null);
                Save(state);
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(invitation))
            {
                throw new InvalidOperationException(
                    "Enter the private invitation supplied by the NorreVio owner to authorize this device.");
            }
            ValidateInvitation(invitation);
            state = new CredentialState(1, Service, null, null, Secret(), invitation, Guid.NewGuid(), null, null);
            Save(state);
        }
        if (state.Device is null)
        {
            var device = await api.Redeem(state.Invitation!, state.Attempt, state.Secret, ct).ConfigureAwait(false);
            if (device.TesterId == Guid.Empty || device.DeviceId == Guid.Empty ||
                state.Tester is Guid boundTester && device.TesterId != boundTester)
            {
                throw new InvalidDataException(
                    "The service did not confirm reauthorization for the original tester. Contact the owner; existing reports and quota cannot be moved to another tester.")
                {
                    Data = { [MismatchMarker] = true }
                };
            }
            state = state with
            {
                Tester = device.TesterId,
                Device = device.DeviceId,
                Invitation = null,
            };
            Save(state);
        }
        if (state.Successor != null)
        {
            // This path finishes rotations interrupted after the successor secret was recorded.
            state = await RecoverRotation(state, ct).ConfigureAwait(false);
        }
        var token = await api.Exchange(state.Device.Value, state.Secret, ct).ConfigureAwait(false);
        if (token.TesterId != state.Tester || token.DeviceId != state.Device || token.Token.Length != 43)
        {
            throw new InvalidDataException("The service returned a different reporting identity.");
        }
        return token;
    }

    private static void ValidateInvitation(string invitation)
    {
        if (invitation.Length != 43 || !invitation.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new InvalidDataException("The invitation format is invalid.");
        }
    }

    /// <summary>
    /// Generates and confirms a new device secret. The successor is recorded before the request so an
    /// interrupted rotation can be recovered.
    /// </summary>
    public async Task RotateAsync(CancellationToken ct)
    {
        using var lease = Lock();
        var state = Read();
        if (state.Device is null)
        {
            throw new InvalidOperationException("Complete device authorization first.");
        }
        if (state.Successor != null)
        {
            await RecoverRotation(state, ct).ConfigureAwait(false);
            return;
        }
        state = state with { Successor = Secret(), Rotation = Guid.NewGuid() };
        Save(state);
        var response = await api.Rotate(
            state.Device.Value, state.Secret, state.Successor!, state.Rotation.Value, ct).ConfigureAwait(false);
        CompleteRotation(state, response);
    }

    private async Task<CredentialState> RecoverRotation(CredentialState state, CancellationToken ct)
    {
        Enrollment response;
        try
        {
            response = await api.Rotate(
                state.Device!.Value, state.Successor!, state.Successor!, state.Rotation!.Value, ct)
                .ConfigureAwait(false);
        }
        catch (ReportingApiException ex) when (ex.Status == 401 && ex.Code == "authentication_required")
        {
            response = await api.Rotate(
                state.Device!.Value, state.Secret, state.Successor!, state.Rotation!.Value, ct)
                .ConfigureAwait(false);
        }
        return CompleteRotation(state, response);
    }

    private CredentialState CompleteRotation(CredentialState state, Enrollment response)
    {
        if (response.TesterId != state.Tester || response.DeviceId != state.Device)
        {
            throw new InvalidDataException("The rotation response does not match this tester.");
        }
        state = state with { Device = response.DeviceId, Secret = state.Successor!, Successor = null, Rotation = null };
        Save(state);
        return state;
    }
}
