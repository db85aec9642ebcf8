namespace NorreVio.V38.Upgrades;

/// <summary>Opens published evidence for reading while no writer may change it under the reader.</summary>
public static class DurableFile
{
    public static FileStream OpenObservation(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
}
