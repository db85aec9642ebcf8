namespace NorreVio.Persistence;

/// <summary>App profile document format.</summary>
public enum ProfileFormatVersion
{
    Profile5 = 5,
    Profile6 = 6,
    Profile7 = 7,
    Profile8 = 8,
}
