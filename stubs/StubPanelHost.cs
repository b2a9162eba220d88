// Stand-in for the panel windows (WPF windows cannot open here): records each step it is asked
// to take, in order, and which panels it would show, and does nothing else.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubPanelHost : IPanelHost
{
    public List<string> Steps { get; } = [];

    public HashSet<PanelRole> Shown { get; } = [];

    public void Show(PanelRole role)
    {
        Shown.Add(role);
        Steps.Add("Show " + role);
    }

    public void Hide(PanelRole role)
    {
        Shown.Remove(role);
        Steps.Add("Hide " + role);
    }

    public void SetClickThrough(bool enabled) => Steps.Add("ClickThrough " + enabled);

    public void UseSecondaryDisplay(bool secondary) => Steps.Add("Secondary " + secondary);

    public void SetAnswerManualInput(bool enabled) => Steps.Add("AnswerManualInput " + enabled);

    public void PrepareForFileDialog() => Steps.Add(nameof(PrepareForFileDialog));

    public void RestoreAfterFileDialog() => Steps.Add(nameof(RestoreAfterFileDialog));
}
