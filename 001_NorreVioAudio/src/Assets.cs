/*
 * Defines two asset contracts: one decodes an asset reference into prepared PCM asynchronously,
 * the other returns a SHA-256 content string for it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public interface IAssetDecoder
{
    Task<PreparedPcm> DecodeAsync(AssetReference asset, CancellationToken cancellation);
}
public interface IAssetContentIdentity
{
    /// <summary>
    /// Synchronous, unlike decoding, yet it still accepts a cancellation token.
    /// </summary>
    string ContentSha256(AssetReference asset, CancellationToken cancellation);
}
