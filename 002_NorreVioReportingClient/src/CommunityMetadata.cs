/*
 * Immutable metadata record whose Subject and Description are always written to JSON, even when
 * null, overriding any global ignore setting.
 */
using System.Text.Json.Serialization;

namespace NorreVio.Reporting.Client;

public sealed record CommunityMetadata(
    string Schema,
    string Title,
    string Category,
    string PrimaryLanguage,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Subject,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Description)
{
    public const string Version = "norrevio.community.metadata/1";
}
