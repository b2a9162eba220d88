namespace DradaVo.UI.Pages;

public enum ChordOutcome
{
    UseAsIs,
    FallBackToDefault,
    KeepCurrent,
}
