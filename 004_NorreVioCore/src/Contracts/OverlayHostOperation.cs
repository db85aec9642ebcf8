namespace NorreVio.Core.Contracts;

public enum OverlayHostOperation
{
    Show,
    Hide,
    ShowDisplay,
    HideDisplay,
    OpenEditor,
    CloseEditor,
    Retire
}
