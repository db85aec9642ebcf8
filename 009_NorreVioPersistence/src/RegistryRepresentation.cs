using System.Text.Json;

namespace NorreVio.Persistence;

/// <summary>The profile registry file: every registered profile with the assets it owns, in identity order.</summary>
internal static class RegistryRepresentation
{
    internal const int FormatVersion = 1;

    internal static byte[] Encode(IEnumerable<ProfileRegistration> profiles) =>
        JsonSerializer.SerializeToUtf8Bytes(new ProfileRegistry(FormatVersion, [.. profiles.OrderBy(p => p.Id)]), CvoPackage.Json);

    internal static ProfileRegistry Decode(byte[] bytes)
    {
        if (Representation.VersionStatus(bytes, FormatVersion) != Core.Contracts.LoadStatus.Loaded)
            throw new NotSupportedException("Unsupported profile registry format version.");
        var registry = JsonSerializer.Deserialize<ProfileRegistry>(bytes, CvoPackage.Json) ?? throw new JsonException("Null profile registry.");
        if (registry.Profiles is null || registry.Profiles.Any(p => p is null || p.Id == Guid.Empty || p.Assets is null ||
                !Enum.IsDefined(p.State) || p.Assets.Any(a => a is null || a.Id == Guid.Empty || !CvoPackage.ValidHash(a.Sha256) ||
                    a.Length < 0 || !a.ValidFormat())) ||
            registry.Profiles.Select(p => p.Id).Distinct().Count() != registry.Profiles.Length ||
            registry.Profiles.SelectMany(p => p.Assets).Select(a => a.Id).Distinct().Count() != registry.Profiles.Sum(p => p.Assets.Length))
            throw new JsonException("Invalid profile registry: null, empty, repeated or foreign-shared entries.");
        return registry;
    }
}
