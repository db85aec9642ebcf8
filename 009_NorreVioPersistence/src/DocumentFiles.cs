using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using NorreVio.Core.Contracts;

namespace NorreVio.Persistence;

/// <summary>
/// The file layer below one data root: where the registry, settings and profile documents live, reading them,
/// and replacing them only while the bytes on disk are still the version the caller expects.
/// </summary>
internal sealed class DocumentFiles
{
    internal DocumentFiles(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    internal string Root { get; }
    internal string RegistryPath => Path.Combine(Root, "registry.json");
    internal string SettingsPath => Path.Combine(Root, "settings.json");

    /// <summary>Reached at each named stage of a durable operation; awaited before the operation goes on.</summary>
    internal Func<FileStage, string, Task>? Stage { get; init; }

    internal string DataRoot() => Root;
    internal string ProfileDirectory(Guid id) => Path.Combine(Root, "profiles", id.ToString("N"));
    internal string ProfilePath(Guid id) => Path.Combine(ProfileDirectory(id), "profile.json");
    internal string AudioDirectory(Guid id) => Path.Combine(ProfileDirectory(id), "audio");

    internal Task At(FileStage stage, string path) => Stage?.Invoke(stage, path) ?? Task.CompletedTask;

    /// <summary>Refuses a path outside the data root or one that passes through a link below it.</summary>
    internal void CheckPath(string path)
    {
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(Root, full);
        if (relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
            throw new UnauthorizedAccessException("The path is outside the data root: " + full);
        var current = Root;
        foreach (var part in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (!info.Exists) return;
            if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("A linked entry is not accepted below the data root: " + current);
        }
    }

    internal Task CreateProfileDirectory(Guid id)
    {
        var directory = ProfileDirectory(id);
        CheckPath(directory);
        Directory.CreateDirectory(directory);
        return Task.CompletedTask;
    }

    internal async Task<byte[]> ReadBytes(string path, CancellationToken cancellation = default)
    {
        CheckPath(path);
        using var pins = new WindowsFiles.DirectoryPins(path, false);
        await using var input = WindowsFiles.OpenRead(path, false);
        using var output = new MemoryStream();
        await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
        return output.ToArray();
    }

    internal async Task<byte[]> ReadBoundedBytes(string path, long maximumLength, CancellationToken cancellation = default)
    {
        CheckPath(path);
        using var pins = new WindowsFiles.DirectoryPins(path, false);
        await using var input = WindowsFiles.OpenRead(path, false);
        if (input.Length > maximumLength) throw new InvalidDataException("The document exceeds its size limit: " + path);
        var bytes = new byte[input.Length];
        await input.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>Reads a versioned document: its formatVersion must be the supported one or the named predecessor.</summary>
    internal async Task<DocumentLoad<T>> Read<T>(string path, int version, Func<byte[], T> decode,
        CancellationToken cancellation = default, int? predecessorVersion = null) where T : class
    {
        byte[] bytes;
        try
        {
            bytes = await ReadBytes(path, cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new DocumentLoad<T>(LoadStatus.Missing);
        }
        catch (OperationCanceledException)
        {
            return new DocumentLoad<T>(LoadStatus.Cancelled);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new DocumentLoad<T>(LoadStatus.Unavailable, null, exception.Message);
        }
        try
        {
            var status = Representation.VersionStatus(bytes, version, predecessorVersion);
            if (status != LoadStatus.Loaded)
                return new DocumentLoad<T>(status == LoadStatus.UnsupportedVersion ? LoadStatus.UnsupportedVersion : LoadStatus.Corrupt,
                    null, "Unsupported or missing formatVersion: " + path);
            return new DocumentLoad<T>(LoadStatus.Loaded, decode(bytes));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or
                                              NotSupportedException or FormatException or OverflowException)
        {
            return new DocumentLoad<T>(LoadStatus.Corrupt, null, exception.Message);
        }
    }

    /// <summary>
    /// Replaces a document through a flushed temporary file. The bytes on disk are replaced only when their
    /// formatVersion is the expected one (or a named predecessor) and <paramref name="replacementApplied"/> accepts
    /// them; an absent document is created. With <paramref name="allowMissing"/> the document is expected to be new
    /// and an existing one is never overwritten. <paramref name="publication"/> is held and
    /// <paramref name="approvePublication"/> asked just before the replacement; <paramref name="afterMove"/> is asked
    /// once the new bytes are in place. The outcome says whether the reopened document holds the new bytes.
    /// </summary>
    internal async Task<DocumentWrite> Write(string path, int expectedVersion, Func<byte[], bool> replacementApplied,
        Func<byte[]> bytes, CancellationToken cancellation = default, int? predecessorVersion = null, bool allowMissing = false,
        Func<bool>? approvePublication = null, Func<Task<IDisposable>>? publication = null, int? secondPredecessorVersion = null,
        Func<bool>? afterMove = null)
    {
        CheckPath(path);
        cancellation.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] next;
        var published = false;
        try
        {
            next = bytes();
            Directory.CreateDirectory(directory);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await output.WriteAsync(next, cancellation).ConfigureAwait(false);
                output.Flush(true);
            }
            cancellation.ThrowIfCancellationRequested();
            using var held = publication is null ? null : await publication().ConfigureAwait(false);
            using (new WindowsFiles.DirectoryPins(path, false))
            {
                byte[]? current = null;
                try
                {
                    await using var input = WindowsFiles.OpenRead(path, false);
                    current = new byte[input.Length];
                    await input.ReadExactlyAsync(current, cancellation).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
                if (current is not null)
                {
                    if (allowMissing)
                        return new DocumentWrite(CommitOutcome.NotCommitted, "A document already exists where a new one was expected: " + path);
                    if (Representation.VersionStatus(current, expectedVersion, predecessorVersion, secondPredecessorVersion) != LoadStatus.Loaded)
                        return new DocumentWrite(CommitOutcome.NotCommitted, "The document on disk has an unexpected formatVersion; it was retained: " + path);
                    if (!replacementApplied(current))
                        return new DocumentWrite(CommitOutcome.NotCommitted, "The document changed from the expected version; it was retained: " + path);
                }
                if (approvePublication is not null && !approvePublication())
                    return new DocumentWrite(CommitOutcome.NotCommitted, "Publication was not approved; the document was retained: " + path);
                File.Move(temporary, path, overwrite: !allowMissing);
                published = true;
            }
            FlushDirectory(directory);
            string? detail = null;
            try
            {
                if (afterMove is not null && !afterMove()) detail = "The replaced document is not the one the publication approved.";
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                detail = "The replaced document could not be confirmed: " + exception.Message;
            }
            var reopened = await ReadBytes(path).ConfigureAwait(false);
            if (!reopened.AsSpan().SequenceEqual(next))
                return new DocumentWrite(CommitOutcome.Uncertain, "The reopened document differs from the written bytes: " + path);
            return detail is null ? DocumentWrite.Committed : new DocumentWrite(CommitOutcome.Uncertain, detail);
        }
        catch (OperationCanceledException) when (!published)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new DocumentWrite(published ? CommitOutcome.Uncertain : CommitOutcome.NotCommitted, exception.Message);
        }
        finally
        {
            if (!published) try { File.Delete(temporary); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Deletes a file only while <paramref name="verify"/> accepts its bytes; an absent file counts as deleted.</summary>
    internal async Task<DocumentWrite> DeleteVerified(string path, Func<Stream, Task<bool>>? verify = null, bool flushParent = false)
    {
        try
        {
            CheckPath(path);
            using (new WindowsFiles.DirectoryPins(path, false))
            {
                FileStream input;
                try
                {
                    input = WindowsFiles.OpenRead(path, false);
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                    return DocumentWrite.Committed;
                }
                await using (input)
                {
                    if (verify is not null && !await verify(input).ConfigureAwait(false))
                        return new DocumentWrite(CommitOutcome.NotCommitted, "The file changed before deletion; it was retained: " + path);
                    File.Delete(path);
                }
            }
            if (flushParent) FlushDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            return File.Exists(path)
                ? new DocumentWrite(CommitOutcome.Uncertain, "The file is still present after deletion: " + path)
                : DocumentWrite.Committed;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new DocumentWrite(File.Exists(path) ? CommitOutcome.NotCommitted : CommitOutcome.Uncertain, exception.Message);
        }
    }

    /// <summary>
    /// Copies a managed file to a destination once <paramref name="verify"/> accepts the source, through a flushed
    /// temporary file, and confirms the destination holds the same bytes.
    /// </summary>
    internal async Task ExportVerified(string source, string destination, Func<Stream, Task<bool>> verify, bool overwrite,
        CancellationToken cancellation = default)
    {
        CheckPath(source);
        using var pins = new WindowsFiles.DirectoryPins(source, false);
        await using var input = WindowsFiles.OpenRead(source, false);
        if (!await verify(input).ConfigureAwait(false))
            throw new InvalidDataException("The source differs from what the export expects: " + source);
        input.Position = 0;
        var expected = await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false);
        input.Position = 0;
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
        Directory.CreateDirectory(directory);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
                output.Flush(true);
            }
            File.Move(temporary, destination, overwrite);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        FlushDirectory(directory);
        await using var written = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
        if (!(await System.Security.Cryptography.SHA256.HashDataAsync(written, cancellation).ConfigureAwait(false)).AsSpan().SequenceEqual(expected))
            throw new IOException("The exported copy differs from its source: " + destination);
    }

    /// <summary>
    /// Removes a tree whose ownership is anchored by one file. Files named in <paramref name="owned"/> are deleted
    /// wherever they lie below the directory; with nothing owned left to delete, the anchor and then the emptied
    /// directories go. Unknown files are never deleted. False when the removal is incomplete or interrupted.
    /// </summary>
    internal async Task<bool> RemoveAnchoredDurableTree(string directory, string anchor, IReadOnlyCollection<string> owned,
        IReadOnlyCollection<string> ignored, Func<bool>? checkCancellation = null)
    {
        CheckPath(directory);
        if (!Directory.Exists(directory)) return true;
        var anchorPath = Path.GetFullPath(anchor);
        var ownedNames = owned.ToHashSet(StringComparer.Ordinal);
        var unknown = false;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).ToArray())
        {
            if (checkCancellation?.Invoke() == true) return false;
            if (Path.GetFullPath(file) == anchorPath) continue;
            if (!ownedNames.Contains(Path.GetFileName(file))) { unknown = true; continue; }
            if ((await DeleteVerified(file, null, true).ConfigureAwait(false)).Outcome != CommitOutcome.Committed) return false;
        }
        if (unknown || ownedNames.Count != 0) return !unknown;
        if (checkCancellation?.Invoke() == true) return false;
        if ((await DeleteVerified(anchorPath, null, true).ConfigureAwait(false)).Outcome != CommitOutcome.Committed) return false;
        foreach (var child in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToArray())
        {
            if (Directory.EnumerateFileSystemEntries(child).Any()) return false;
            WindowsFiles.RemoveEmptyDirectory(child);
        }
        if (Directory.EnumerateFileSystemEntries(directory).Any(entry => !ignored.Contains(Path.GetFileName(entry)))) return false;
        WindowsFiles.RemoveEmptyDirectory(directory);
        FlushDirectory(Path.GetDirectoryName(Path.GetFullPath(directory))!);
        return true;
    }

    /// <summary>
    /// Publishes a staged profile tree under a destination that does not exist yet: every staged member except
    /// profile.json moves across, then profile.json is projected (copied) last, so the profile becomes visible
    /// complete. Answers whether the projection is ambiguous (it does not read back as the staged bytes).
    /// </summary>
    internal async Task<bool> MaterializeUniqueProjectionAndFlushParent(string stage, string destination,
        CancellationToken cancellation = default)
    {
        CheckPath(stage);
        CheckPath(destination);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("The destination already exists: " + destination);
        var projection = await File.ReadAllBytesAsync(Path.Combine(stage, "profile.json"), cancellation).ConfigureAwait(false);
        Directory.CreateDirectory(destination);
        foreach (var entry in Directory.EnumerateFileSystemEntries(stage).ToArray())
        {
            var target = Path.Combine(destination, Path.GetFileName(entry));
            if (Path.GetFileName(entry) == "profile.json") continue;
            if (Directory.Exists(entry)) Directory.Move(entry, target);
            else File.Move(entry, target);
        }
        var published = Path.Combine(destination, "profile.json");
        var temporary = published + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await output.WriteAsync(projection, cancellation).ConfigureAwait(false);
            output.Flush(true);
        }
        File.Move(temporary, published, false);
        FlushDirectory(Path.GetFullPath(destination));
        FlushDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        return !(await ReadBytes(published, cancellation).ConfigureAwait(false)).AsSpan().SequenceEqual(projection);
    }

    /// <summary>
    /// Removes a tree whose import-origin.json marker holds exactly <paramref name="marker"/> and that holds no
    /// link; an absent tree counts as removed. Answers whether the tree is gone.
    /// </summary>
    internal async Task<bool> DeleteInertMarkedTreeVerified(string directory, byte[] marker)
    {
        CheckPath(directory);
        if (!Directory.Exists(directory)) return true;
        var origin = Path.Combine(directory, "import-origin.json");
        if (!File.Exists(origin) || !(await ReadBytes(origin).ConfigureAwait(false)).AsSpan().SequenceEqual(marker)) return false;
        if (Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories)
            .Any(entry => File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))) return false;
        Directory.Delete(directory, true);
        FlushDirectory(Path.GetDirectoryName(Path.GetFullPath(directory))!);
        return true;
    }

    /// <summary>Makes the entries of a directory durable before its members are judged.</summary>
    internal Task EnsureComplete(string directory)
    {
        CheckPath(directory);
        FlushDirectory(Path.GetFullPath(directory));
        return Task.CompletedTask;
    }

    /// <summary>Runs one file action of a caller through the file layer.</summary>
    internal Task InvokeAsync(Func<Task> action) => action();

    internal static async Task<bool> EqualBytes(Stream input, byte[] expected)
    {
        if (input.CanSeek)
        {
            if (input.Length != expected.Length) return false;
            input.Position = 0;
        }
        using var actual = new MemoryStream();
        await input.CopyToAsync(actual).ConfigureAwait(false);
        return actual.GetBuffer().AsSpan(0, (int)actual.Length).SequenceEqual(expected);
    }

    private const uint GenericWrite = 0x40000000;
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlushFileBuffers(SafeFileHandle handle);

    /// <summary>Asks Windows to make a directory's new or removed entries durable; the file bytes were flushed before.</summary>
    private static void FlushDirectory(string directory)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var handle = CreateFileW(directory, GenericWrite, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
        if (!handle.IsInvalid) FlushFileBuffers(handle);
    }
}
