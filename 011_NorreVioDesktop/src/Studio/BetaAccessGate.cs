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
    public void Dispose()=>api.Dispose();
}
