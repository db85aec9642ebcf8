/*
 * Attaches presentation text to patch results without changing the result record, falling back to
 * the raw Detail string when nothing was attached.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Contracts;
/// <summary>Provides PS-13 reason/detail DTOs while keeping the PS-12 body additive.</summary>
public static class AppearanceResultPresentation
{
    /// <summary>
    /// Keyed by reference, so an attached text does not keep its result alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AppearancePatchResult,PresentationText> values=new();
    /// <summary>
    /// Attaching twice to the same result throws; null text is skipped.
    /// </summary>
    public static AppearancePatchResult Attach(AppearancePatchResult result,PresentationText text){if(text is not null)values.Add(result,text);return result;}
    public static PresentationText For(AppearancePatchResult result)=>values.TryGetValue(result,out var text)?text:result.Detail is { } detail?PresentationText.Raw(detail):null;
    /// <summary>
    /// Returns the canonical string for use as Detail, with localizable text keyed under
    /// "Appearance.Reason.".
    /// </summary>
    internal static string Detail(string key,string canonical,out PresentationText text,params object[] arguments){text=PresentationText.Text("Appearance.Reason."+key,canonical,arguments);return canonical;}
}
