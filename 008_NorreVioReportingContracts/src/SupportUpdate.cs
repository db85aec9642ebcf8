/*
 * Positional record holding seven values, with init-only properties and value-based equality.
 */
using System.Text.Json.Serialization;

namespace NorreVio.Reporting.Contracts;

public sealed record SupportUpdate(int SchemaVersion, string CommandId, string Audience, bool Confirmed, string ExpectedRevision, string Status, string Subject);
