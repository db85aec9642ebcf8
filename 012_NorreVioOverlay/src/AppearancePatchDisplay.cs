/*
 * Formats an appearance patch failure as localized text, rendering nested presentation text
 * recursively and falling back to canonical text when there is no key or an argument type can't be
 * passed to the localizer.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Localization; using NorreVio.Localization.Wpf;
namespace NorreVio.Overlay;
internal sealed record AppearancePatchDisplay(AppearancePatchResult Result)
{
 public override string ToString()=>Loc.Text("Appearance.PatchFailure",Loc.Text("Appearance.Disposition."+Result.Disposition),Render(AppearanceResultPresentation.For(Result)));
 internal static string Render(PresentationText text)
 {
  if(text is null)return "";
  if(text.Key is null)return text.Canonical;
  var arguments=new object[text.Arguments.Length];
  for(int i=0;i<arguments.Length;i++)
  {
   if(text.Arguments[i] is PresentationText p)arguments[i]=Render(p);
   else if(text.Arguments[i] is null or string or int or long or double or decimal)arguments[i]=text.Arguments[i]!;
   else return text.Canonical;
  }
  return LocalizationService.Current.TextOrCanonical(text.Key,text.Canonical,arguments);
 }
}
