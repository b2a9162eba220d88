using System.Diagnostics;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IThreatDetector 与 IThreatStatus 的真值实现：每隔几秒扫一遍进程名，看有没有在跑的录屏 / 会议共享 / 远程桌面软件。
///
/// ★ 只认下面这张表里的进程名（不分大小写）。名单变了才发 Changed。
public sealed class 威胁检测 : IThreatDetector, IThreatStatus, IDisposable
{
    public static readonly TimeSpan 周期 = TimeSpan.FromSeconds(5);

    /// <summary>进程名 → 给人看的名字。</summary>
    public static readonly IReadOnlyDictionary<string, string> 已知 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["zoom"] = "Zoom", ["ms-teams"] = "Microsoft Teams", ["teams"] = "Microsoft Teams", ["wemeetapp"] = "腾讯会议",
        ["feishu"] = "飞书", ["lark"] = "Lark", ["dingtalk"] = "钉钉", ["ciscocollabhost"] = "Webex", ["webexmta"] = "Webex",
        ["sunloginclient"] = "向日葵", ["todesk"] = "ToDesk", ["teamviewer"] = "TeamViewer", ["anydesk"] = "AnyDesk",
        ["rustdesk"] = "RustDesk", ["parsecd"] = "Parsec", ["mstsc"] = "远程桌面", ["obs64"] = "OBS", ["obs32"] = "OBS",
    };

    private readonly Func<IEnumerable<string>> _进程名;
    private readonly IDisposable _定时;
    private IReadOnlyList<string> _名单 = [];

    public 威胁检测(IScheduler 调度, Func<IEnumerable<string>>? 进程名 = null)
    {
        _进程名 = 进程名 ?? (() => Process.GetProcesses().Select(p => p.ProcessName));
        扫一遍();
        _定时 = 调度.Every(周期, TimeSpan.FromSeconds(1), 扫一遍);
    }

    public event Action? Changed;

    public IReadOnlyList<string> ThreatNames => _名单;

    public bool IsThreatPresent => _名单.Count > 0;

    private void 扫一遍()
    {
        var 名单 = _进程名().Select(n => 已知.GetValueOrDefault(n)).OfType<string>().Distinct().Order(StringComparer.Ordinal).ToList();
        if (名单.SequenceEqual(_名单)) return;
        _名单 = 名单;
        Changed?.Invoke();
    }

    public void Dispose() => _定时.Dispose();
}
