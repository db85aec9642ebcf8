/*
 * Turns microphone endpoint state and choice items into localized display text for WPF. Binding
 * builds a MultiBinding whose Converter runs again when the bound item changes, when a row's State
 * or Pending changes, or when the localization service's Revision changes. Row chooses a message
 * key for each display field. Reason and RowReason decide whether an endpoint needs an explanation
 * and which one. Choice attaches an explicit name and description to any object, and ChoiceLabel
 * reads that pair back before it falls back to the built-in studio choice types.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Automation;
using System.Windows.Markup;
using NorreVio.Core.Contracts;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;
internal static class MicrophoneText {
 /// <summary>
 /// A ConditionalWeakTable keeps each label pair only as long as its object lives and does not keep
 /// that object alive itself; Add throws ArgumentException if the same object is registered twice.
 /// </summary>
 private static readonly ConditionalWeakTable<object,ChoiceDisplay> choices=new();
 private const string ReasonPrefix="Engine.Action.Reason.";
 /// <summary>
 /// Suffixes after ReasonPrefix that have their own text; any other blocking suffix is shown as the
 /// generic Unclassified message.
 /// </summary>
 private static readonly HashSet<string> reasonCodes=new(StringComparer.Ordinal){"AwaitingReconciliation","DeploymentUnavailable","RecoveryPending","EndpointUnavailable","DefaultRole","ActivationUnavailable","OutsideScope","ForeignProcessing","ProcessingUnresolved","ReferenceProvenance","ReferenceUnavailable","IdentityUnknown","TechnicalIncomplete","FormatUnsupported","AttachmentChanged","PreviousGeneration","ReplaceUnavailable","OwnerNotCurrent","EndpointPresent","ForgetRestorationUnavailable","StrategiesExhausted","Unclassified"};
 private sealed record ChoiceDisplay(object Name,object Description);
 /// <summary>
 /// Returns the same instance, so the call can be written inline where the choice object is built.
 /// </summary>
 internal static T Choice<T>(this T value,object name,object description) where T:class { choices.Add(value,new(name,description));return value; }
 /// <summary>
 /// Lookup order is a registered pair, then the Label or DisplayName of a recording or output
 /// choice, then the value itself, which the converter later turns into a string with ToString.
 /// </summary>
 internal static object ChoiceLabel(object value,bool description){ if(choices.TryGetValue(value,out var display))return description?display.Description:display.Name;
  return value switch{StudioRecordingChoice choice=>description?choice.Label:choice.DisplayName,StudioOutputChoice choice=>description?choice.Label:choice.DisplayName,_=>value};}
 /// <summary>
 /// Prefixes every key, so T("Use.On") becomes the message "Microphones.Use.On".
 /// </summary>
 internal static NorreVio.Localization.LocalizedMessage T(string key,params object[]args)=>new("Microphones."+key,args);
 internal static object? Reason(MicrophonePermission permission){
  // Null means nothing to show: the permission is allowed, it has no display key, or the key lies
  // outside the reason namespace.
  if(permission.Allowed||permission.Display?.Key is not{} key||!key.StartsWith(ReasonPrefix,StringComparison.Ordinal))return null;
  var value=key[ReasonPrefix.Length..];
  if(value is "Allowed" or "AlreadyIntegrated" or "NotIntegrated" or "NoForeignProcessing" or "AlreadyCurrent")return null;
  // For example, "Engine.Action.Reason.OutsideScope" shows the permission's own display, while an
  // unlisted suffix yields the Unclassified message.
  return reasonCodes.Contains(value)?new PresentationTextDisplay(permission.Display!):new NorreVio.Localization.LocalizedMessage("Engine.Action.Reason.Unclassified");
 }
 /// <summary>
 /// Cached or recovering rows get no reason, and a forgettable row gets a hint. Integrated or owned
 /// endpoints are explained only when they are not present. Any other row is explained only when
 /// neither integrate nor recover is allowed.
 /// </summary>
 internal static object RowReason(MicrophoneEndpoint s){
  if(!s.Current||s.Recovery!="None")return"";
  if(s.Forget.Allowed)return T("Reason.Forgettable");
  if(s.Integrated||s.Ownership!="None"){
   if(s.Availability!="NotPresent")return"";
   return Reason(s.Forget)??"";
  }
  return s.Integrate.Allowed||s.Recover.Allowed?""
   :Reason(s.Integrate)??new NorreVio.Localization.LocalizedMessage("Engine.Action.Reason.Unclassified");
 }
 /// <summary>
 /// The Connection checks run in a fixed order, so a cached row reads Unverified even when it is
 /// integrated and ready. An Availability string without a key passes through raw, and an unknown
 /// field yields an empty string.
 /// </summary>
 internal static object Row(StudioEndpointRow row,string field){
  var s=row.State;
  return field switch{
   "Use"=>T(s.Use?"Use.On":"Use.Off"),
   "Availability"=>s.Availability switch{"Active"=>T("Availability.Active"),"Disabled"=>T("Availability.Disabled"),"NotPresent"=>T("Availability.NotPresent"),"Unplugged"=>T("Availability.Unplugged"),"Unknown"=>T("Availability.Unknown"),"Available"=>T("Availability.Available"),_=>s.Availability},
   "Currentness"=>T(s.Current?"Currentness.Current":"Currentness.Cached"),
   "Integration"=>T(s.Current?s.Integrated?"Integration.Yes":"Integration.No":s.Integrated?"Integration.CachedYes":"Integration.CachedNo"),
   "Connection"=>T(
    !s.Current?"Connection.Unverified"
    :s.Recovery!="None"?"Connection.Incomplete"
    :s.ForeignProcessing?"Connection.Foreign"
    :!s.Integrated?"Connection.NotSetup"
    :!s.StructuralReady?"Connection.Attention"
    :s.TransportReady?"Connection.Ready":"Connection.Unconfirmed"),
   "ConnectionDetail"=>T(
    !s.Current?"ConnectionDetail.Unverified"
    :s.Recovery!="None"?"ConnectionDetail.Incomplete"
    :s.ForeignProcessing?(s.Integrate.Allowed||s.Recover.Allowed?"ConnectionDetail.ForeignReview":"ConnectionDetail.ForeignUnavailable")
    :!s.Integrated?(s.Integrate.Allowed||s.Recover.Allowed?"ConnectionDetail.SetupReview":"ConnectionDetail.SetupUnavailable")
    :!s.StructuralReady?"ConnectionDetail.Attention"
    :s.TransportReady?"ConnectionDetail.Ready":"ConnectionDetail.Unconfirmed"),
   "Reason"=>RowReason(s),
   "Accessible"=>T("Row.Accessible",row.Name,Row(row,"Integration"),Row(row,"Connection")),
   "SelectAccessible"=>T("Row.SelectAccessible",Row(row,"Accessible")),
   "UseAccessible"=>T("Row.UseAccessible",Row(row,"Accessible")),_=>""};
 }
 /// <summary>
 /// The first binding passes the item itself, which is the only value the converter reads. State
 /// and Pending are bound only so that row text refreshes when they change. The Revision binding
 /// refreshes all text after a language change.
 /// </summary>
 internal static MultiBinding Binding(string field,bool choice=false){var binding=new MultiBinding{Mode=BindingMode.OneWay,Converter=new Converter(field,choice)};binding.Bindings.Add(new System.Windows.Data.Binding());
  if(!choice){binding.Bindings.Add(new System.Windows.Data.Binding("State"));binding.Bindings.Add(new System.Windows.Data.Binding("Pending"));}
  binding.Bindings.Add(new System.Windows.Data.Binding("Revision"){Source=LocalizationService.Current});return binding;}
 /// <summary>
 /// An empty or unset first value yields "". In choice mode the field "Description" selects the
 /// description and any other field selects the name. A non-row item in row mode yields "". A null
 /// result also becomes "".
 /// </summary>
 private sealed class Converter(string field,bool choice):IMultiValueConverter {
  public object Convert(object?[]values,Type targetType,object? parameter,System.Globalization.CultureInfo culture)
   =>values.Length==0||values[0] is null||values[0]==DependencyProperty.UnsetValue?""
    :(choice?ChoiceLabel(values[0]!,field=="Description")
      :values[0] is StudioEndpointRow row?Row(row,field):"")?.ToString()??"";
  /// <summary>
  /// The binding is one-way, so nothing is ever converted back.
  /// </summary>
  public object[] ConvertBack(object value,Type[]targetTypes,object? parameter,System.Globalization.CultureInfo culture)=>throw new NotSupportedException();
 }
}
/// <summary>
/// Lets XAML request a row-mode binding for a given field; it never uses choice mode.
/// </summary>
public sealed class MicrophoneTextExtension(string field):MarkupExtension {
 public override object ProvideValue(IServiceProvider serviceProvider)=>MicrophoneText.Binding(field).ProvideValue(serviceProvider);
}
