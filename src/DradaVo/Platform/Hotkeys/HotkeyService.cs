using System;
using DradaVo.Core.Contracts;
using DradaVo.Core.Orchestration;
using DradaVo.Platform.Capture;
using DradaVo.UI.Pages;

namespace DradaVo.Platform.Hotkeys
{
    /// <summary>
    /// IHotkeyStatus：把设置里的截图 / 分析组合（按 HotkeyDefaults.Choose 定夺）与固定的显隐、强退组合
    /// 交给 HotkeyHost 注册，按下时调编排器。被别的程序占住的组合经 FailureOf 报给设置页。
    /// </summary>
    public sealed class HotkeyService : IHotkeyStatus, IDisposable
    {
        private readonly HotkeyHost _host;
        private readonly IPreferences _prefs;
        private readonly Orchestrator _orchestrator;
        private string? _screenshot;
        private string? _analyze;

        public HotkeyService(Action<Action> post, IPreferences prefs, Orchestrator orchestrator)
        {
            _host = new HotkeyHost(post);
            _prefs = prefs;
            _orchestrator = orchestrator;
            _host.Changed += () => Changed?.Invoke();
        }

        public event Action? Changed;

        public string? FailureOf(string chord) => _host.FailureOf(HotkeyChordPolicy.Normalize(chord));

        public void Reapply()
        {
            _screenshot = HotkeyDefaults.Choose(_prefs.TryGetString(HotkeyDefaults.ScreenshotKey), HotkeyDefaults.Screenshot, _screenshot);
            _analyze = HotkeyDefaults.Choose(_prefs.TryGetString(HotkeyDefaults.AnalyzeKey), HotkeyDefaults.Analyze, _analyze);
            _host.Register(
            [
                new HotkeyBinding(_screenshot, _orchestrator.CaptureScreenshot),
                new HotkeyBinding(_analyze, () => _ = _orchestrator.AnalyzeAsync()),
                new HotkeyBinding(HotkeyDefaults.Toggle, _orchestrator.ToggleHidden),
                new HotkeyBinding(HotkeyDefaults.ForceQuit, _orchestrator.ForceQuit),
            ]);
        }

        public void Dispose() => _host.Dispose();
    }
}
