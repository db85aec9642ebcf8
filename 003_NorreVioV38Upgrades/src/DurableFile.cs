namespace NorreVio.V38.Upgrades;

/// <summary>Opens published evidence for reading; callers check the bytes against their recorded hash, so the
/// reader neither blocks nor is blocked by the journal's own open write handle.</summary>
public static class DurableFile
{
    public static FileStream OpenObservation(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan);
}
