/*
 * Declares the proof, pin-holder and receipt types used by profile copy, export and migration.
 * CopyProfileProof pins a profile file and its directories. It accepts the file only if its bytes
 * equal one of two snapshots and its current portability receipt matches the expected one.
 * ImportSourcePins and Migration7Pins dispose the handles they hold in reverse order of
 * acquisition. The receipt records give the JSON shape of duplicate and export receipts.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    private sealed partial record PortabilityObservation;
    private sealed class CopyProfileProof : IDisposable
    {
        private readonly JsonProfileStore store;
        private readonly Guid id;
        private readonly byte[] original;
        private readonly byte[] requested;
        private readonly byte[]? receipt;
        private FileStream? pinned;
        private WindowsFiles.DirectoryPins? parents;

        public CopyProfileProof(JsonProfileStore store, Guid id, byte[] original, byte[] requested, byte[]? receipt)
        {
            this.store = store;
            this.id = id;
            this.original = original;
            this.requested = requested;
            this.receipt = receipt;
        }

        /// <summary>
        /// Returns false when the file matches neither snapshot or the receipt differs. The handle
        /// and directory pins stay open after it returns, until Dispose.
        /// </summary>
        internal bool Approve()
        {
            // The parent directories are pinned before the file is opened, so the path cannot
            // change underneath the read.
            parents = new(store.files.ProfilePath(id), requireHardLinkFree: false);
            pinned = WindowsFiles.OpenRead(store.files.ProfilePath(id), persistentOwnerTransition: false);
            using var memory = new MemoryStream();
            pinned.CopyTo(memory);
            var current = memory.ToArray();
            if (!current.AsSpan().SequenceEqual(original) && !current.AsSpan().SequenceEqual(requested))
            {
                return false;
            }
            // The receipt is looked up against the bytes just read, waiting synchronously with no
            // cancellation.
            var currentReceipt = store.RequirePortabilityReceipt(id, current, CancellationToken.None)
                .GetAwaiter().GetResult();
            // A null expected receipt requires that no current receipt exists; otherwise both must
            // be byte-for-byte equal.
            return receipt is null ? currentReceipt is null
                : currentReceipt is not null && receipt.AsSpan().SequenceEqual(currentReceipt);
        }

        public void Dispose()
        {
            // The file handle is closed before the directory pins, the reverse of the order
            // Approve opened them.
            pinned?.Dispose();
            parents?.Dispose();
        }
    }

    private sealed class Profile7EmptyLease : IDisposable
    {
        public void Dispose()
        {
        }
    }
    /// <summary>
    /// PreparedProfile holds a base64-encoded profile document; recovery decodes it to choose the
    /// Profile8 or Profile7 duplicate path.
    /// </summary>
    private sealed record Copy7Receipt(
        int FormatVersion, Guid DestinationProfileId, Guid SourceProfileId, string SourceSha256,
        OwnedAsset[] Audio, ProfileCoverReference? Cover, string? PreparedProfile);

    /// <summary>
    /// OmissionPresentation is left out of the written JSON when null.
    /// </summary>
    private sealed record Export7Receipt(
        int FormatVersion, Guid OperationId, Guid ProfileId, long Revision, string SourceSha256,
        string Destination, string Temporary, string? PreviousSha256, string? ArchiveSha256,
        long? ArchiveLength, CoverOmission? OmittedCover,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        JsonElement? OmissionPresentation = null);

    private sealed class ImportSourcePins(List<IDisposable> held) : IDisposable
    {
        public void Dispose()
        {
            // Swapping the list to null makes Dispose act only once, even if it is called twice or
            // from two threads; later calls see null and return.
            var started = Interlocked.Exchange(ref held, null);
            if (started is null) return;
            foreach (var pin in started.AsEnumerable().Reverse()) pin.Dispose();
        }
    }
    private sealed class Migration7Pins : IDisposable
    {
        private readonly List<IDisposable> held = [];
        internal void Add(IDisposable pin) => held.Add(pin);
        public void Dispose()
        {
            // Releases in reverse order and then clears the list, so a second Dispose does
            // nothing.
            foreach (var pin in held.AsEnumerable().Reverse()) pin.Dispose();
            held.Clear();
        }
    }
    private sealed partial class CopyProfile7Proof : IDisposable
    {
        private readonly JsonProfileStore store;
        private readonly CompleteApplicationProfile source;
        private readonly byte[] original;
        /// <summary>
        /// Every value must still appear as an equal, non-retiring asset of the registered owner
        /// for Approve to pass.
        /// </summary>
        private readonly Dictionary<Guid, OwnedAsset> inventory;
        /// <summary>
        /// Maps guard file paths to expected bytes, with null meaning the file must not exist; when
        /// the map is null, the guard check is skipped.
        /// </summary>
        private readonly Dictionary<string, byte[]>? migration;
        /// <summary>
        /// Filled by Approve with the handles it keeps open and released in reverse by Dispose.
        /// </summary>
        private readonly List<IDisposable> pins;
        public CopyProfile7Proof(JsonProfileStore store, CompleteApplicationProfile source, byte[] original,
            Dictionary<Guid, OwnedAsset> inventory, Dictionary<string, byte[]>? migration = null)
        {
            this.store = store;
            this.source = source;
            this.original = original;
            this.inventory = inventory;
            this.migration = migration;
            pins = [];
        }
    }
}
