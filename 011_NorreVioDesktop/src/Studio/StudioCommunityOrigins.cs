/*
 * Keeps a registry that maps profile ids to Community origin records, in memory behind one lock
 * and on disk as one JSON file under the profile root. Get and Snapshot read the in-memory
 * dictionary. Set and Remove first require a readable registry, then build a new dictionary, save
 * it, and only after the save swap it in, so a failed save leaves memory unchanged. Save writes a
 * temporary file and moves it over the registry, first setting aside a file marked invalid under a
 * timestamped name. Parse throws on anything outside the schema rather than keeping a partial
 * result.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Stored on disk as "downloaded" or "published".
/// </summary>
internal enum CommunityOriginKind { Downloaded, Published }

/// <summary>The verified Community identity recorded when a Studio profile enters an installed pack.</summary>
internal sealed record CommunityOrigin(
    CommunityOriginKind Kind,
    Guid ItemId,
    int Version,
    Guid? AuthorId,
    string? AuthorName,
    string PackageSha256,
    DateTimeOffset RecordedUtc);

/// <summary>
/// The Studio's Community-origin registry per USER profile: which profiles came from the Community and
/// what they are. The catalog summarizes it per entry ("Downloaded · # · @user") and the author
/// attribution of a republish comes from it.
/// </summary>
internal sealed partial class StudioCommunityOrigins
{
    internal const string FileName = "community-origins.json";
    /// <summary>
    /// The file's schema field must equal this exactly, or Parse rejects the whole file.
    /// </summary>
    internal const string Schema = "norrevio.community.origins/1";
    private readonly string path;
    /// <summary>
    /// Guards entries, both flags and every file write.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Replaced as a whole, never mutated in place, so a copy taken earlier stays consistent.
    /// </summary>
    private Dictionary<Guid, CommunityOrigin> entries = new();
    /// <summary>
    /// While set, the next Save renames the existing file aside instead of overwriting it.
    /// </summary>
    private bool invalidFile;
    /// <summary>
    /// While set, Available, Set and Remove try Load again before acting.
    /// </summary>
    private bool readFailed;

    internal string? LoadFailure { get; private set; }
    internal string FilePath => path;

    private StudioCommunityOrigins(string root) => path = Path.Combine(root, FileName);

    internal static StudioCommunityOrigins Open(string profileRoot)
    {
        // The root is made absolute so FilePath does not depend on the current directory.
        var origins = new StudioCommunityOrigins(Path.GetFullPath(profileRoot));
        origins.Load();
        return origins;
    }

    /// <summary>
    /// Reading this property can reload the file; it turns true once a retried read succeeds.
    /// </summary>
    internal bool Available
    {
        get
        {
            lock (gate)
            {
                if (readFailed)
                {
                    Load();
                }
                return !readFailed;
            }
        }
    }

    /// <summary>
    /// Besides the InvalidDataException checks, a missing property, a wrong JSON type or a
    /// malformed GUID or number throws from the accessor itself.
    /// </summary>
    private static Dictionary<Guid, CommunityOrigin> Parse(byte[] bytes)
    {
        // Strict reading: no trailing commas, no comments, nesting of at most 8 levels.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8,
        });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("schema", out var schema)
            || schema.GetString() != Schema
            || !root.TryGetProperty("profiles", out var profiles)
            || profiles.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The origin registry has an unsupported schema.");
        }
        var parsed = new Dictionary<Guid, CommunityOrigin>();
        foreach (var property in profiles.EnumerateObject())
        {
            // Keys must be hyphenated GUIDs; a duplicated key keeps the later entry.
            var profile = Guid.ParseExact(property.Name, "D");
            var value = property.Value;
            if (value.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Invalid origin entry.");
            }
            var kind = value.GetProperty("kind").GetString() switch
            {
                "downloaded" => CommunityOriginKind.Downloaded,
                "published" => CommunityOriginKind.Published,
                _ => throw new InvalidDataException("Invalid origin kind."),
            };
            var version = value.GetProperty("version").GetInt32();
            // A null or missing-string value becomes "" and then fails the length check.
            var package = value.GetProperty("packageSha256").GetString() ?? "";
            // 64 hex digits is the length of a SHA-256 hex string; it is stored upper-case, so
            // lowercase input compares equal afterwards.
            if (version < 1 || package.Length != 64 || !package.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Invalid origin entry.");
            }
            // A non-string authorId, such as JSON null, counts as absent, but a string that is not
            // a GUID throws.
            Guid? author = value.TryGetProperty("authorId", out var authorElement)
                && authorElement.ValueKind == JsonValueKind.String
                    ? Guid.ParseExact(authorElement.GetString()!, "D")
                    : null;
            string? name = value.TryGetProperty("authorName", out var nameElement)
                && nameElement.ValueKind == JsonValueKind.String
                ? nameElement.GetString()
                : null;
            // A too-long name rejects the file on read, while Set truncates on write, so anything
            // Set writes reads back.
            if (name is not null && name.Length > 200)
            {
                throw new InvalidDataException("Invalid origin entry.");
            }
            // recordedUtc without an offset is read as UTC.
            parsed[profile] = new CommunityOrigin(
                kind,
                Guid.ParseExact(value.GetProperty("itemId").GetString()!, "D"),
                version,
                author,
                name,
                package.ToUpperInvariant(),
                DateTimeOffset.Parse(value.GetProperty("recordedUtc").GetString()!,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal));
        }
        return parsed;
    }

    // the author name is display-only, bounded so one hostile registry cannot balloon the catalog
    internal static string? BoundedName(string? name) => name is null || name.Length <= 200 ? name : name[..200];

    /// <summary>
    /// Returns null when the profile has no origin.
    /// </summary>
    internal CommunityOrigin? Get(Guid profile)
    {
        lock (gate)
        {
            return entries.GetValueOrDefault(profile);
        }
    }

    /// <summary>
    /// The array copy is taken under the lock so callers iterate without holding it.
    /// </summary>
    internal IReadOnlyList<KeyValuePair<Guid, CommunityOrigin>> Snapshot()
    {
        lock (gate)
        {
            return entries.ToArray();
        }
    }

    internal void Set(Guid profile, CommunityOrigin origin)
    {
        lock (gate)
        {
            RequireReadable();
            // Author names longer than 200 characters are cut to 200 before saving.
            origin = origin with { AuthorName = BoundedName(origin.AuthorName) };
            var next = new Dictionary<Guid, CommunityOrigin>(entries) { [profile] = origin };
            Save(next);
            // Swapped in only after Save returned; if Save throws, entries keep the old contents.
            entries = next;
        }
    }

    /// <summary>
    /// Callers already hold gate. One reload is tried, and if it still fails nothing is written, so
    /// an unreadable file is never overwritten with a partial registry.
    /// </summary>
    private void RequireReadable()
    {
        if (readFailed)
        {
            Load();
        }
        if (readFailed)
        {
            throw new IOException("The Community origin registry could not be read; nothing was written. "
                + LoadFailure);
        }
    }

    internal void Remove(Guid profile)
    {
        lock (gate)
        {
            RequireReadable();
            // Removing an absent profile writes nothing.
            if (!entries.ContainsKey(profile))
            {
                return;
            }
            var next = new Dictionary<Guid, CommunityOrigin>(entries);
            next.Remove(profile);
            Save(next);
            entries = next;
        }
    }

    private void Save(Dictionary<Guid, CommunityOrigin> next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A file marked invalid is kept beside the registry, renamed with a UTC timestamp to the
        // millisecond, before the new one replaces it.
        if (invalidFile && File.Exists(path))
        {
            File.Move(path, path + ".invalid-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ",
                System.Globalization.CultureInfo.InvariantCulture));
            // Cleared only after the rename succeeded.
            invalidFile = false;
        }
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than overwriting if the temp name already exists.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteString("schema", Schema);
                writer.WriteStartObject("profiles");
                // Sorted by profile id so the same registry always writes the same order.
                foreach (var (profile, origin) in next.OrderBy(p => p.Key))
                {
                    writer.WriteStartObject(profile.ToString("D"));
                    writer.WriteString("kind", origin.Kind == CommunityOriginKind.Downloaded ? "downloaded" : "published");
                    writer.WriteString("itemId", origin.ItemId.ToString("D"));
                    writer.WriteNumber("version", origin.Version);
                    // Optional fields are left out when null, which Parse reads back as null.
                    if (origin.AuthorId is { } authorId)
                    {
                        writer.WriteString("authorId", authorId.ToString("D"));
                    }
                    if (origin.AuthorName is not null)
                    {
                        writer.WriteString("authorName", origin.AuthorName);
                    }
                    writer.WriteString("packageSha256", origin.PackageSha256);
                    // Written as a UTC round-trip string that Parse reads back unchanged.
                    writer.WriteString("recordedUtc", origin.RecordedUtc.UtcDateTime.ToString("O",
                        System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.Flush();
                // The data is flushed to disk before the move, so the file that replaces the
                // registry is complete.
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
            // A successful write clears the earlier load failure text.
            LoadFailure = null;
        }
        finally
        {
            try
            {
                // A temp file remains only if the write or move failed; a failed delete is
                // ignored.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
