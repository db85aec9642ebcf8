namespace V40;

/// <summary>Rules of the shared APO revision every owner borrows: its shape, its pins and how a new revision is published.</summary>
internal static class SharedAuthority
{
    /// <summary>A usable shared revision is attributed, names its package by a SHA-256 and its dependency pins still hold.</summary>
    internal static void Validate(SharedRevision shared)
    {
        Evidence.Require(shared is not null && !string.IsNullOrEmpty(shared.Id) && shared.Provenance != ProvenanceKind.Unattributed
            && !string.IsNullOrEmpty(shared.DllPath) && shared.DllHash is { Length: 64 } && shared.DllHash.All(Uri.IsHexDigit)
            && shared.Dependencies is not null && shared.Consumers is not null
            && shared.Consumers.Distinct(StringComparer.Ordinal).Count() == shared.Consumers.Length,
            "Shared infrastructure authority is unattributed or malformed");
        foreach (var pin in shared.Dependencies)
            Evidence.Require(File.Exists(pin.Path) && Evidence.FileHash(pin.Path).Equals(pin.Sha256, StringComparison.OrdinalIgnoreCase),
                "Shared infrastructure dependency changed: " + pin.Path);
    }

    /// <summary>The revision as the endpoint's owner records it: the same revision with the endpoint among its consumers.</summary>
    internal static SharedRevision Borrow(SharedRevision shared, string endpoint)
    {
        Validate(shared);
        return shared with { Consumers = [.. shared.Consumers.Append(endpoint).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)] };
    }

    /// <summary>Publishes a successor revision of the current one for the given consumers; its identity is the digest of its content.</summary>
    internal static SharedRevision Publish(SharedRevision before, SharedRevision next, string[] consumers)
    {
        Validate(before);
        Evidence.Require(next.Parent == before.Id, "Shared successor must name the exact current revision as its parent");
        var published = next with { Id = "", Consumers = [.. consumers.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)] };
        published = published with { Id = Evidence.Digest(published with { Consumers = [] }) };
        Validate(published);
        return published;
    }
}
