/*
 * Names appearance font weights: Normal, the default, then SemiBold and Bold.
 */
namespace NorreVio.Core.Domain;

public enum AppearanceFontWeight
{
    Normal,
    SemiBold,
    Bold
}
