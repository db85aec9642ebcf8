using System.IO;
using System.Net.Http;
using System.Runtime;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

internal sealed class BetaAccessGate(ReportingApi api,string? root=null):IDisposable
{
    private readonly ReportingIdentity identity=new(api,root);
    private bool unreadable;
    internal Uri Service=>api.Configuration.Service;
    internal static bool ValidKeyFormat(string key)=>key.Length==43&&key.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_');
    internal Task<ReportingCredentialStatus> CredentialStatusAsync()=>Task.Run(identity.CredentialStatus);
    internal void MarkUnreadable()=>unreadable=true;
    internal static readonly TimeSpan RequestTimeout=TimeSpan.FromSeconds(15);
    private static bool Network(Exception e)=>e is HttpRequestException||(e is IOException&&e.InnerException is System.Net.Sockets.SocketException or IOException)||e.GetType().Name=="HttpIOException";

    /// <summary>The stored credential could not be read and could not be set aside: this launch cannot complete the check.</summary>
    internal bool Stale=>unreadable;

    /// <summary>
    /// Asks the service whether this device may start: a typed key is redeemed, otherwise the stored
    /// device credential is exchanged. The service alone decides; nothing here grants access by itself.
    /// </summary>
    internal async Task<BetaAccessResult> CheckAsync(string? key=null)
    {
        var typed=key?.Trim();
        if(typed is not null&&!ValidKeyFormat(typed))return BetaAccessResult.Key(BetaAccessReason.KeyFormat);
        var status=ReportingCredentialStatus.None;
        try
        {
            if(typed is null)
            {
                try{status=await CredentialStatusAsync().ConfigureAwait(false);}
                catch(Exception e) when(e is InvalidDataException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
                {
                    // A protected state this build cannot read is set aside for recovery, never decrypted or overwritten.
                    MarkUnreadable();
                    ReleaseHeldReport();
                    return unreadable?new(BetaAccessState.Unavailable,BetaAccessReason.None,e):new(BetaAccessState.Action,BetaAccessReason.NoLongerValid,e);
                }
                if(status==ReportingCredentialStatus.None)return new(BetaAccessState.Action,BetaAccessReason.FirstRun);
                // The stored credential is exchanged; an interrupted redemption or rotation is settled first.
                await Task.Run(()=>identity.AuthenticateAsync(null,CancellationToken.None)).ConfigureAwait(false);
            }
            else
            {
                ReleaseHeldReport();
                if(unreadable)return new(BetaAccessState.Unavailable);
                await Task.Run(()=>identity.AuthenticateAsync(typed,CancellationToken.None)).ConfigureAwait(false);
            }
            return BetaAccessResult.Granted;
        }
        catch(ReportingApiException e) when(e.Status is 401 or 403 or 404 or 410)
        {
            if(e.Code.Contains("expired",StringComparison.Ordinal))return typed is null?new(BetaAccessState.Action,BetaAccessReason.Expired,e):new(BetaAccessState.NeedsKey,BetaAccessReason.Expired,e);
            if(typed is not null)return new(BetaAccessState.NeedsKey,BetaAccessReason.InvalidKey,e);
            return status==ReportingCredentialStatus.Authorized?new(BetaAccessState.Revoked,BetaAccessReason.None,e):new(BetaAccessState.Action,BetaAccessReason.NoLongerValid,e);
        }
        catch(InvalidDataException e) when(ReportingIdentity.IsTesterMismatch(e))
        {
            return typed is null?new(BetaAccessState.Action,BetaAccessReason.OtherTester,e):new(BetaAccessState.NeedsKey,BetaAccessReason.OtherTester,e);
        }
        catch(InvalidOperationException e)
        {
            // No stored invitation or device to settle: a fresh key does.
            return new(BetaAccessState.Action,BetaAccessReason.NoLongerValid,e);
        }
        catch(Exception e) when(Network(e)||e is TaskCanceledException or TimeoutException)
        {
            return new(BetaAccessState.Unreachable,BetaAccessReason.Unreachable,e);
        }
        catch(ReportingApiException e)
        {
            return new(BetaAccessState.Remote,BetaAccessReason.None,e);
        }
        catch(Exception e) when(e is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return new(BetaAccessState.Unavailable,BetaAccessReason.None,e);
        }
    }

    /// <summary>
    /// Releases an unreadable stored credential the gate still holds by setting its file aside (the bytes stay beside it
    /// for recovery); the gate stays stale while that fails.
    /// </summary>
    internal void ReleaseHeldReport()
    {
        if(!unreadable)return;
        try
        {
            identity.SetAsideUnreadableCredential();
            unreadable=false;
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException)
        {
        }
    }
    public void Dispose()=>api.Dispose();
}
