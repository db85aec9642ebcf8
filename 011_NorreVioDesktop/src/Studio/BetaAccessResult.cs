/*
 * Holds the result of one access check: its state, an optional reason and the exception that
 * caused it.
 */
using System.Runtime;
using System.Text.Json;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Granted is a single shared instance, and Key builds a NeedsKey result with the given reason.
/// </summary>
internal sealed record BetaAccessResult(BetaAccessState State, BetaAccessReason Reason=BetaAccessReason.None,Exception? Error=null)
{
    internal static readonly BetaAccessResult Granted=new(BetaAccessState.Granted);
    internal static BetaAccessResult Key(BetaAccessReason reason)=>new(BetaAccessState.NeedsKey,reason);
}
