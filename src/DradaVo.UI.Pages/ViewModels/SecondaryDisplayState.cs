namespace DradaVo.UI.Pages.ViewModels;

public enum SecondaryDisplayState
{
    Unknown,
    Present,
    Absent,
}
