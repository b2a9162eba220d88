// Stand-in for the panel windows (WPF windows cannot open here): records each step it is asked
// to take, in order, and does nothing else.
using DradaVo.Core.Contracts;

namespace DradaVo.Stubs;

public sealed class StubPanelHost : IPanelHost
{
    public List<string> Steps { get; } = [];

    public void PrepareForFileDialog() => Steps.Add(nameof(PrepareForFileDialog));

    public void RestoreAfterFileDialog() => Steps.Add(nameof(RestoreAfterFileDialog));
}
