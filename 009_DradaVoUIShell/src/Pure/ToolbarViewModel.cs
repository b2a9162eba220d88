namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 工具栏的 VM。
/// </summary>
public sealed class ToolbarViewModel : Bindable
{
    private bool _isThreatPresent;

    /// <summary>检测到录屏 / 远程软件时亮警示。</summary>
    public bool IsThreatPresent
    {
        get => _isThreatPresent;
        set => Set(ref _isThreatPresent, value);
    }

    /// <summary>面板重新挂上时全部属性重读一遍。</summary>
    public void RefreshAll() => Raise(string.Empty);
}
