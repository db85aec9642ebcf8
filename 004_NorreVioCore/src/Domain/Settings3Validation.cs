/*
 * Checks application settings against what each schema revision allows, returning the first
 * failing rule's message or null when every rule passes. Rules run in a fixed order, so settings
 * that break several rules report only the earliest one. Schema ranges come from
 * Settings3Capabilities, and the preferred monitor path goes through ConfigurationValidation.
 */
using System;
using System.Linq;

namespace NorreVio.Core.Domain
{
	public static class Settings3Validation
	{
		public static string? Error(ApplicationSettings settings)
		{
			if(!Settings3Capabilities.Supported(settings.SettingsSchemaRevision))return "Settings requires a supported schema revision.";
			// Only schema 1 forbids the tray notice flag; revision 2 and later may set it.
			if(settings.SettingsSchemaRevision==1 && settings.TrayHideNoticeAttempted)return "Tray notice state requires Settings3 schema revision2.";
			if(settings.SettingsSchemaRevision<5 && settings.Bindings.ContainsKey(GlobalAction.ToggleActiveProfile))return "Toggle Active Profile requires Settings5; historical action contracts remain unchanged.";
			var language=settings.LanguagePreference;
			// Rejects null, empty, over 35 characters, anything beyond ASCII letters, digits and
			// hyphens, or a leading or trailing hyphen; "auto" passes this shape check.
			if(language is null or { Length:<1 or>35 } || !language.All(c=>Char.IsAsciiLetterOrDigit(c)||c=='-') || language.StartsWith('-') || language.EndsWith('-'))return "Language preference requires an ASCII language identifier or auto.";
			// Below schema 6 the preference must be the literal "auto", even if well formed.
			if(settings.SettingsSchemaRevision<6 && settings.LanguagePreference!="auto")return "Language preference requires Settings6.";
			if(settings.SettingsSchemaRevision<7 && settings.PreventCommandKeyDelivery)return "Command key delivery preference requires Settings7.";
			if(settings.LastActiveProfileId==Guid.Empty)return "Last active Profile requires a nonempty identity or null.";
				// Below schema 5 the startup fields must keep fixed values: no last profile, keep
				// running in tray, no start with Windows.
				if(settings.SettingsSchemaRevision<5 && (settings.LastActiveProfileId is not null || !settings.KeepRunningInTray || settings.StartWithWindows))return "Application startup and tray preferences require Settings5.";
				var local=settings.OverlayLocal;
			if(local is null || !Enum.IsDefined(local.TopmostStrategy))return "Overlay local preferences require a supported Topmost strategy.";
			if(local.PreferredMonitor is not null && !ConfigurationValidation.Valid(new EndpointIdentity(local.PreferredMonitor.DevicePath)))return "Preferred monitor requires an exact opaque device path, or null.";
			if(settings.RestoreGeneration<0)return "RestoreGeneration must be a nonnegative Int64.";
				// An undefined mode fails at any schema; a defined mode other than Unknown needs
				// schema 4 or later.
				if((settings.RestoreIntent is not null && (!Enum.IsDefined(settings.RestoreIntent.OperatingMode) || settings.RestoreIntent.OperatingMode!=ProfileOperatingMode.Unknown && settings.SettingsSchemaRevision is not (4 or 5 or 6 or 7))))return "Operating mode requires Settings4 and a supported exact value; historical writers cannot discard it.";
				if(settings.RestoreIntent is { }intent && (intent.ProfileId==Guid.Empty || !Settings3Capabilities.SupportsProfile(settings.SettingsSchemaRevision,intent.ProfileFormatVersion) || intent.ProfileRevision<0 || !ValidHash(intent.ProfileSha256)))return "Restoration intent requires a schema-supported Profile identity, nonnegative revision and uppercase SHA-256.";
			return null;
	
		}
		/// <summary>
		/// Exactly 64 characters of 0–9 and uppercase A–F, so null or lowercase hex fails and an
		/// intent's hash is mandatory.
		/// </summary>
		public static bool ValidHash(string? value)=>value is {Length:64} && value.All(c=>c is>='0'and<='9'or>='A'and<='F');
	}
}
