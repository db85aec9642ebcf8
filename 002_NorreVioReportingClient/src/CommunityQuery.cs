/*
 * Immutable query record whose defaults are order "recent", limit 20, Mine false, and null text,
 * category, language and cursor.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityQuery(string? Text = null, string? Category = null, string? Language = null,
    string Order = "recent", string? Cursor = null, int Limit = 20, bool Mine = false);
