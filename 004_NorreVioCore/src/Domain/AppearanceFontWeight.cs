namespace NorreVio.Core.Domain;

public enum AppearanceFontWeight
{
    Normal,
    Medium,
    SemiBold,
    Bold
}
