namespace V40;

/// <summary>Placement facts of the LFX1 (local effect) primitive.</summary>
internal static class Nvidia
{
    internal static class Structural
    {
        internal static readonly string[] Touched = ["{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1", V40.Structural.Disable];
    }
}
