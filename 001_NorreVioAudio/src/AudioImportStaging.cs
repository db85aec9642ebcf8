/*
 * Creates a per-import working directory under a root, named "f01-" plus a GUID, and holds its
 * "lease" file open with no sharing for the instance's lifetime. Before creating one, Create
 * sweeps sibling directories whose lease it can open exclusively, meaning no live instance holds
 * it, and deletes their payload files, lease and directory. Dispose deletes the payload, closes
 * the lease, then tries to remove the directory.
 */
using System.Buffers;

namespace NorreVio.Audio;

internal sealed class AudioImportStaging : IDisposable
{
    /// <summary>
    /// While this handle is open, a sweep from another Create cannot open the lease and skips this
    /// directory.
    /// </summary>
    private readonly FileStream lease;
    private int disposed;

    internal string DirectoryPath { get; }
    internal string WavePath => Path.Combine(DirectoryPath, "source.wav");
    internal string CompressedPath => Path.Combine(DirectoryPath, "source.mp3");
    internal string OpusPath => Path.Combine(DirectoryPath, "source.opus");

    private AudioImportStaging(string path, FileStream held)
    {
        DirectoryPath = path;
        lease = held;
    }

    internal static AudioImportStaging Create(string root)
    {
        Directory.CreateDirectory(root);
        foreach (string dir in Directory.EnumerateDirectories(root, "f01-*"))
        {
            // AsSpan(4) skips the "f01-" prefix; the rest must be 32 hex digits, so other
            // directories are left alone.
            if (!Guid.TryParseExact(Path.GetFileName(dir).AsSpan(4), "N", out _))
            {
                continue;
            }

            try
            {
                // Reparse points are skipped, so deletion does not follow a link out of the root.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }

            FileStream held;
            try
            {
                held = new FileStream(Path.Combine(dir, "lease"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }
            catch (IOException)
            {
                // A sharing violation lands here, meaning another instance holds the lease.
                continue;
            }
            catch (UnauthorizedAccessException) when (!File.Exists(Path.Combine(dir, "lease")) || !Directory.Exists(dir))
            {
                continue;
            }

            using (held)
            {
                try
                {
                    DeletePayload(dir);
                }
                catch (IOException)
                {
                    // The directory stays for a later sweep; using still closes the lease.
                    continue;
                }
            }

            TryRemoveLeaseDirectory(dir);
        }

        var path = Path.Combine(root, "f01-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        try
        {
            // CreateNew throws if a lease already exists; the empty directory is then removed and
            // the error rethrown.
            return new AudioImportStaging(path, new FileStream(Path.Combine(path, "lease"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None));
        }
        catch
        {
            Directory.Delete(path);
            throw;
        }
    }

    private static void DeletePayload(string path)
    {
        File.Delete(Path.Combine(path, "source.wav"));
        File.Delete(Path.Combine(path, "source.mp3"));
        File.Delete(Path.Combine(path, "source.opus"));
    }

    private static void TryRemoveLeaseDirectory(string path)
    {
        try
        {
            File.Delete(Path.Combine(path, "lease"));
            Directory.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
        {
        }
        catch (IOException) when (!Directory.Exists(path))
        {
        }
    }

    public void Dispose()
    {
        // Repeated or concurrent calls run the cleanup only once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            DeletePayload(DirectoryPath);
        }
        finally
        {
            // Closes the lease even when a payload delete throws; directory removal is then
            // skipped.
            lease.Dispose();
        }

        TryRemoveLeaseDirectory(DirectoryPath);
    }
}
