/*
 * Defines the fixed catalog of report reasons and the rules that decide whether a report document
 * fits its schema. A classification names a catalog version, a type and a reason, and
 * ReportCatalog.Find resolves it against the reason list only when the version matches; every
 * validity check builds on that lookup. Legacy documents carry no classification, classified
 * documents need a technical or suggestion reason, and subject documents need a content reason
 * plus a valid community item subject. SupportPolicy holds constants for support messages and
 * listings.
 */
using System.Text.Json.Serialization;

namespace NorreVio.Reporting.Contracts;

public sealed record ReportReason(string TypeId, string Id, string English, string Spanish, string Icon)
{
    /// <summary>
    /// Any language starting with "es" in any case, such as "es-MX" or "ES", picks Spanish; every
    /// other value, including an empty string, picks English.
    /// </summary>
    public string Label(string language) => language.StartsWith("es", StringComparison.OrdinalIgnoreCase) ? Spanish : English;
}

public sealed record ReportClassification(string CatalogVersion, string TypeId, string ReasonId);

/// <summary>
/// Area is left out of the JSON when it is null, so a subject without an area serializes with only
/// kind, id and version.
/// </summary>
public sealed record ReportSubject(string Kind, Guid ItemId, int Version, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Area = null)
{
    public const string CommunityItem = "community_item";
    public const string Listing = "listing";
    public const string Sounds = "sounds";
    /// <summary>
    /// Passes only for the community item kind, a non-empty id, a version of at least 1, and an
    /// area that is absent, Listing or Sounds; for example Area "other" or Version 0 fails.
    /// </summary>
    public bool IsValid() => Kind == CommunityItem && ItemId != Guid.Empty && Version >= 1 && Area is null or Listing or Sounds;
    /// <summary>
    /// Anything other than Sounds, including Listing or an unknown value, gets the listing wording.
    /// </summary>
    public static string EnglishArea(string area) => area == Sounds ? "Sounds" : "Title, description or author";
}

public static class ReportCatalog
{
    public const string Version = "norrevio.report-classification/1";
    public const string LegacySchema = "norrevio.f16.report/1";
    public const string ClassifiedSchema = "norrevio.f16.report/2";
    public const string SubjectSchema = "norrevio.f16.report/3";
    public const string Technical = "technical", Suggestion = "suggestion", Content = "content";
    /// <summary>
    /// Find matches on type and id together, so an id listed under one type does not resolve under
    /// another type.
    /// </summary>
    public static IReadOnlyList<ReportReason> Reasons { get; } = Array.AsReadOnly(new[] {
        new ReportReason(Technical,
            "profiles-slots",
            "Profiles & Slots",
            "Perfiles y Slots",
            "layers"),
        new ReportReason(Technical,
            "microphones-devices",
            "Microphones & Devices",
            "Micrófonos y dispositivos",
            "microphone"),
        new ReportReason(Technical,
            "audio-engine-playback",
            "Audio, Engine & Playback",
            "Audio, Engine y reproducción",
            "waveform"),
        new ReportReason(Technical,
            "overlay-tactical",
            "Overlay & Tactical Mouse",
            "Overlay y ratón táctico",
            "monitor"),
        new ReportReason(Technical,
            "settings-configuration",
            "Settings & Configuration",
            "Ajustes y configuración",
            "settings"),
        new ReportReason(Technical,
            "import-export",
            "Import & Export",
            "Importación y exportación",
            "transfer"),
        new ReportReason(Technical,
            "performance-startup",
            "Performance & Startup",
            "Rendimiento e inicio",
            "gauge"),
        new ReportReason(Technical,
            "other-technical",
            "Other Technical Problem",
            "Otro problema técnico",
            "bug"),
        new ReportReason(Suggestion,
            "interface-usability",
            "Interface & Usability",
            "Interfaz y usabilidad",
            "monitor"),
        new ReportReason(Suggestion,
            "feature-request",
            "Feature Request",
            "Propuesta de función",
            "bulb"),
        new ReportReason(Suggestion,
            "accessibility",
            "Accessibility",
            "Accesibilidad",
            "accessibility"),
        new ReportReason(Suggestion,
            "other-feedback",
            "Other Feedback",
            "Otros comentarios",
            "report"),
        new ReportReason(Content,
            "sexual-content",
            "Sexual Content",
            "Contenido sexual",
            "shield"),
        new ReportReason(Content,
            "hate-speech",
            "Hate Speech",
            "Discurso de odio",
            "shield"),
        new ReportReason(Content,
            "incitement-violence",
            "Incitement to Violence",
            "Incitación a la violencia",
            "shield"),
        new ReportReason(Content,
            "bullying-harassment",
            "Bullying / Harassment",
            "Acoso e intimidación",
            "shield"),
        new ReportReason(Content,
            "encouragement-terrorism",
            "Encouragement of Terrorism",
            "Fomento del terrorismo",
            "shield"),
        new ReportReason(Content,
            "spam",
            "Spam",
            "Spam",
            "shield"),
        new ReportReason(Content,
            "copyright-infringement", "Copyright Infringement", "Infracción de derechos de autor", "shield"),
        new ReportReason(Content,
            "violation-my-rights",
            "Violation of My Rights",
            "Vulneración de mis derechos",
            "shield"),
        new ReportReason(Content,
            "broken-sound",
            "Broken Sound",
            "Sonido defectuoso",
            "waveform"),
        new ReportReason(Content,
            "too-loud",
            "Too Loud",
            "Volumen excesivo",
            "waveform")
    });
    /// <summary>
    /// Returns null when the value is null, when its catalog version differs from Version, or when
    /// no reason has both its type and id; ("…/1", "content", "spam") finds Spam, while ("…/1",
    /// "technical", "spam") finds nothing.
    /// </summary>
    public static ReportReason? Find(ReportClassification? value) => value?.CatalogVersion == Version ? Reasons.FirstOrDefault(r => r.TypeId == value.TypeId && r.Id == value.ReasonId) : null;
    /// <summary>
    /// A content reason or an unresolved classification gives false.
    /// </summary>
    public static bool IsSubmittable(ReportClassification? value) => Find(value)?.TypeId is Technical or Suggestion;
    /// <summary>
    /// The legacy schema requires no classification at all; the classified schema requires a
    /// submittable one; any other schema, including SubjectSchema, gives false.
    /// </summary>
    public static bool ValidDocument(string schema, ReportClassification? value) => schema == LegacySchema ? value is null : schema == ClassifiedSchema && IsSubmittable(value);
    public static bool IsContent(ReportClassification? value) => Find(value)?.TypeId == Content;
    /// <summary>
    /// The subject schema needs a content reason and a valid subject; every other schema needs no
    /// subject and then falls back to the two-argument rules, so content reasons are accepted only
    /// with a subject.
    /// </summary>
    public static bool ValidDocument(string schema, ReportClassification? value, ReportSubject? subject) => schema == SubjectSchema ?
        IsContent(value) && subject is not null && subject.IsValid() :
        subject is null && ValidDocument(schema, value);
    public static bool SoundReason(string? reasonId) => reasonId is "broken-sound" or "too-loud";
    /// <summary>
    /// Rejects only a Listing area paired with a sound reason; a missing subject, a missing area or
    /// a Sounds area allows any reason. Only the reason id is checked, not its type.
    /// </summary>
    public static bool AreaAllows(ReportSubject? subject, ReportClassification? value) => subject?.Area != ReportSubject.Listing || !SoundReason(value?.ReasonId);
    /// <summary>
    /// Joins type and reason without a catalog lookup, so ("…", "technical", "import-export")
    /// yields "technical/import-export", even for reasons absent from the catalog.
    /// </summary>
    public static string Projection(ReportClassification? value) => value is null ? "legacy-uncategorized" : value.TypeId + "/" + value.ReasonId;
}

public static class SupportPolicy
{
    public const string Audience = "TesterAndSupport";
    public const int MessageCharacters = 4000, SubjectCharacters = 120, PageSize = 30;
    /// <summary>
    /// Five state names that are given in this order.
    /// </summary>
    public static readonly string[] States = { "Received", "UnderReview", "WaitingForReply", "Resolved", "Closed" };
}
