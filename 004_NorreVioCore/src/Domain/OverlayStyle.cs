/*
 * Names five overlay styles; Classic is the zero and default style.
 */
namespace NorreVio.Core.Domain;

public enum OverlayStyle
{
    Classic,
    Modern,
    Glass,
    Tactical,
    CustomGif
}
