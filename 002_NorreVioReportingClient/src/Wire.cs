/*
 * Strictly encodes and decodes reporting JSON, hashes values as uppercase hex SHA-256, and loads
 * the reporting settings file. Decode first scans the tokens and rejects any object that repeats a
 * property name, and only then deserializes. ReportingConfiguration checks its endpoint lazily in
 * Service, and Binding and ServiceKey read Service first so they throw on a bad configuration.
 * ReportingAccess.Load reads only the schema field, decodes the matching /1 or /2 shape, returns
 * null when reporting is disabled, and picks the active endpoint from the default mode.
 */
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.Reporting.Client
{
    public static class Wire
    {
        /// <summary>
        /// Web defaults use camelCase names; with case-sensitive matching, disallowed unmapped
        /// members and enforced required and nullable annotations, a miscased or extra field, a
        /// missing constructor parameter or a null for a non-nullable member makes deserialization
        /// throw.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            MaxDepth = 32
        };
        public const long LogicalLimit = 200000000L;
        public const int MetadataLimit = 1048576;
        public const int ChunkBytes = 524288;
        public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
        public static T Decode<T>(byte[] value)
        {
            // Malformed JSON or nesting deeper than 32 throws here, before any deserialization
            // happens.
            var reader = new Utf8JsonReader(value, new JsonReaderOptions { MaxDepth = 32 });
            var objects = new Stack<HashSet<string>>();
            while (reader.Read())
            {
                // Each object gets its own ordinal name set on the stack, so {"a":1,"a":2} throws
                // while the same name in sibling, nested or array-element objects is accepted.
                if (reader.TokenType is JsonTokenType.StartObject) objects.Push(new(StringComparer.Ordinal));
                else if (reader.TokenType is JsonTokenType.EndObject) objects.Pop();
                else if (reader.TokenType is JsonTokenType.PropertyName && !objects.Peek().Add(reader.GetString()!)) throw ReportingPresentation.Attach<InvalidDataException>(new InvalidDataException("Duplicate reporting fields are not supported."), "Reporting.Validation.Candidate.DuplicateFields");
            }
            // A root of literal null deserializes to null and is turned into the missing-data
            // exception.
            return JsonSerializer.Deserialize<T>(value, Json) ?? throw ReportingPresentation.Attach<InvalidDataException>(new InvalidDataException("Missing protected reporting data."), "Reporting.Validation.Candidate.MissingData");
        }
        /// <summary>
        /// Convert.ToHexString yields 64 uppercase hex characters, the form IsHash accepts.
        /// </summary>
        public static string Hash(ReadOnlySpan<byte> value)
            => Convert.ToHexString(SHA256.HashData(value));
        public static bool IsId(string value)
            => Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty && id.ToString("D") == value;
        public static bool IsHash(string value)
            => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
        /// <summary>
        /// Each attachment adds id, NUL, invariant decimal length, NUL, hash and newline, so the
        /// result depends on order; an empty sequence hashes the empty string.
        /// </summary>
        public static string ManifestHash(IEnumerable<ReportAttachment> values)
            => Hash(Encoding.UTF8.GetBytes(string.Concat(values.Select(a => a.AttachmentId + "\0" + a.Length.ToString(CultureInfo.InvariantCulture) + "\0" + a.Sha256 + "\n"))));
    }
    public sealed record ReportingConfiguration(string Schema, bool Enabled, string Endpoint, string Audience, string NoticeVersion)
    {
        public const string Version = "norrevio.f16.desktop-reporting/1";
        public Uri Service
        {
            get
            {
                if (Schema != Version || !Enabled || !Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) ||
                    uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
                    uri.AbsolutePath != "/reporting/v1/" || Audience.Length is < 1 or > 128 || NoticeVersion.Length is < 1 or > 64 ||
                    !NoticeVersion.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                    throw new InvalidDataException("Reporting is disabled or its approved HTTPS configuration is unavailable.");
                return uri;
            }
        }
        public string Binding
        {
            get
            {
                // Reading Service here only enforces validation; the binding hash excludes the
                // endpoint, so two endpoints with the same audience and notice version share a
                // binding.
                _ = Service;
                return Wire.Hash(Encoding.UTF8.GetBytes("norrevio.reporting.binding/2\n" + Audience + "\n" + NoticeVersion));
            }
        }
        internal string ServiceKey
        {
            get
            {
                _ = Service; return "norrevio.reporting.service/2\n" + Audience;
            }
        }
        /// <summary>
        /// Unlike Binding, these legacy values include the endpoint's absolute URI.
        /// </summary>
        internal string LegacyBinding => Wire.Hash(Encoding.UTF8.GetBytes(Service.AbsoluteUri + "\n" + Audience + "\n" + NoticeVersion));
        internal string LegacyServiceKey => Service.AbsoluteUri + "\n" + Audience;
    }
    public sealed record ReportingEndpoints(string? Localhost, string? Public);
    public sealed record ReportingAccessFile(string Schema, bool Enabled, string DefaultMode, ReportingEndpoints Endpoints, string Audience, string NoticeVersion)
    {
        public const string Version = "norrevio.f16.desktop-reporting/2";
    }
    public sealed record ReportingAccess(ReportingConfiguration Active, string Mode, ReportingConfiguration? Legacy)
    {
        public const string LocalhostMode = "localhost";
        public const string PublicMode = "public";
        public static ReportingAccess? Load(byte[] bytes)
        {
            string? schema;
            using (var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 }))
                schema = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("schema", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (schema == ReportingConfiguration.Version)
            {
                // A /1 file serves as both the active and the legacy configuration and must point
                // at loopback.
                var old = Wire.Decode<ReportingConfiguration>(bytes);
                if (!old.Enabled) return null;
                if (!old.Service.IsLoopback) throw new InvalidDataException("A schema /1 reporting configuration is localhost-only.");
                return new(old, LocalhostMode, old);
            }
            if (schema != ReportingAccessFile.Version) throw new InvalidDataException("Unsupported reporting configuration schema.");
            var file = Wire.Decode<ReportingAccessFile>(bytes);
            if (!file.Enabled) return null;
            // Each endpoint becomes an enabled /1 configuration so Service applies the same HTTPS
            // checks to it.
            var local = Configured(file.Endpoints.Localhost);
            var remote = Configured(file.Endpoints.Public);
            if (local is null && remote is null) throw new InvalidDataException("No reporting endpoint is configured.");
            if (local is not null && !local.Service.IsLoopback) throw new InvalidDataException("The localhost reporting endpoint must be a loopback address.");
            if (remote is not null && local is not null && remote.Service == local.Service) throw new InvalidDataException("The public and localhost reporting endpoints must differ.");
            // Reading Service validates the public endpoint even when localhost mode is selected.
            _ = remote?.Service;
            var active = file.DefaultMode switch { LocalhostMode => local, PublicMode => remote, _ => throw new InvalidDataException("Unknown reporting access mode.") };
            // Legacy always holds the localhost configuration, or null, whatever mode is active.
            return new(active ?? throw new InvalidDataException("The selected reporting access mode has no endpoint."), file.DefaultMode, local);
            ReportingConfiguration? Configured(string? value) => value is null ? null : new(ReportingConfiguration.Version, true, value, file.Audience, file.NoticeVersion);
        }
    }
    public sealed record Enrollment(Guid TesterId, Guid DeviceId, bool Replay);
}
