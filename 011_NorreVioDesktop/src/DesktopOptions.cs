/*
 * Parses the command line by matching whole argument shapes in a fixed order. Each accepted shape
 * starts with --store followed by an absolute path, and every path is normalised with GetFullPath.
 * Any other shape throws ArgumentException. Key lists are hexadecimal, comma-separated,
 * de-duplicated and limited to 1 through 65535.
 */
using System.IO;

namespace NorreVio.Desktop;

public sealed record DesktopOptions(string StoreRoot, bool ControlledInput, int[]? ObservedKeys = null, bool WindowsPtt = false, string? NativeConfiguration = null, string? QualificationEvidenceDirectory = null, bool DynamicObservation = false)
{
    public static DesktopOptions Parse(string[] args)
    {
        // --store <dir> --attended-passive or --attended-ptt selects attended mode with dynamic
        // observation. WindowsPtt is true only for --attended-ptt.
        if (args.Length == 3 && args[0] == "--store"
            && Path.IsPathFullyQualified(args[1])
            && args[2] is "--attended-passive" or "--attended-ptt")
            return new(Path.GetFullPath(args[1]), false, null, args[2] == "--attended-ptt", DynamicObservation: true);
        if (args.Length == 5 && args[0] == "--store" && args[2] == "--engine-config" && args[4] == "--attended-ptt"
            && Path.IsPathFullyQualified(args[1]) && Path.IsPathFullyQualified(args[3]))
            return new(Path.GetFullPath(args[1]), false, null, true, Path.GetFullPath(args[3]), DynamicObservation: true);
        // The native-cable PTT form has seven arguments, or nine with a trailing --evidence <dir>.
        if ((args.Length == 7 || args.Length == 9) && args[0] == "--store"
            && args[2] == "--native-cable" && args[4] == "--attended-ptt" && args[5] == "--observe-keys"
            && Path.IsPathFullyQualified(args[1]) && Path.IsPathFullyQualified(args[3]))
        {
            if (args.Length == 9 && (args[7] != "--evidence" || !Path.IsPathFullyQualified(args[8])))
                throw new ArgumentException("PTT evidence requires --evidence <absolute directory>.");
            // For example, "1E,1e,3B" gives 30 and 59, because the duplicate 1E collapses. An
            // empty or non-hex entry makes int.Parse throw.
            var keys = args[6].Split(',').Select(s => int.Parse(s, System.Globalization.NumberStyles.HexNumber)).Distinct().ToArray();
            if (keys.Length == 0 || keys.Any(k => k < 1 || k > 65535)) throw new ArgumentException("Specify bounded normalized physical test keys.");
            return new(Path.GetFullPath(args[1]), false, keys, true, Path.GetFullPath(args[3]), args.Length == 9 ? Path.GetFullPath(args[8]) : null);
        }
        if ((args.Length == 4 || args.Length == 6) && args[0] == "--store"
            && args[2] is "--native-cable" or "--engine-config"
            && Path.IsPathFullyQualified(args[1]) && Path.IsPathFullyQualified(args[3]))
        {
            if (args.Length == 6 && (args[4] != "--evidence" || !Path.IsPathFullyQualified(args[5]))) throw new ArgumentException("S4 evidence requires --evidence <absolute directory>.");
            return new(Path.GetFullPath(args[1]), true, NativeConfiguration: Path.GetFullPath(args[3]), QualificationEvidenceDirectory: args.Length == 6 ? Path.GetFullPath(args[5]) : null);
        }
        // --store <dir> --controlled-input is the minimal form, with controlled input and nothing
        // else set.
        if (args.Length == 3 && args[0] == "--store" && args[2] == "--controlled-input" && Path.IsPathFullyQualified(args[1]))
            return new(Path.GetFullPath(args[1]), true);
        // An attended form with an explicit --observe-keys list observes only the listed keys, so
        // DynamicObservation is false.
        if (args.Length == 5 && args[0] == "--store" && args[2] is "--attended-passive" or "--attended-ptt" && args[3] == "--observe-keys" && Path.IsPathFullyQualified(args[1]))
        {
            var keys = args[4].Split(',').Select(s => int.Parse(s, System.Globalization.NumberStyles.HexNumber)).Distinct().ToArray();
            if (keys.Length == 0 || keys.Any(k => k < 1 || k > 65535)) throw new ArgumentException("Specify bounded normalized physical test keys.");
            return new(Path.GetFullPath(args[1]), false, keys, args[2] == "--attended-ptt", DynamicObservation: false);
        }
        throw new ArgumentException("Launch requires --store <absolute isolated directory> --controlled-input. Attended passive mode requires an explicit --observe-keys list and later Enable click; it is not authorized unattended.");
    }
}
