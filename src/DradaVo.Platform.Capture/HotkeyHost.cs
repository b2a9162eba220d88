using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DradaVo.Platform.Capture;

/// <summary>一个全局热键：组合（如 "alt+shift+s"）与按下时要做的事。</summary>
public sealed record HotkeyBinding(string Chord, Action Run);

/// <summary>
/// 组合文本 → RegisterHotKey 的修饰键与虚拟键码（纯函数）。最后一段是键（字母或数字），前面都是修饰键。
/// </summary>
public static class HotkeyChord
{
    public const uint MOD_ALT = 0x1;
    public const uint MOD_CONTROL = 0x2;
    public const uint MOD_SHIFT = 0x4;
    public const uint MOD_WIN = 0x8;

    public static bool TryParse(string chord, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        var parts = (chord ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty).Split('+');
        var key = parts[^1];
        if (key.Length != 1 || !char.IsAsciiLetterOrDigit(key[0])) return false;
        // Virtual-key codes of letters and digits are their upper-case ASCII codes.
        vk = char.ToUpperInvariant(key[0]);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            var modifier = parts[i] switch
            {
                "ctrl" or "control" or "⌃" => MOD_CONTROL,
                "shift" or "⇧" => MOD_SHIFT,
                "alt" or "opt" or "option" or "⌥" => MOD_ALT,
                "win" or "windows" or "⊞" or "cmd" or "command" or "⌘" => MOD_WIN,
                _ => 0u,
            };
            if (modifier == 0) return false;
            modifiers |= modifier;
        }
        return true;
    }
}

/// <summary>
/// 全局热键宿主：在自己的线程上建 HWND_MESSAGE 窗口（MessageWindow）并跑消息循环，热键就注册在那条线程上。
/// 按下时经投递器回到 UI 线程；注册失败（多半是组合被别的程序占着）按组合记下原因，Changed 经投递器通知。
/// </summary>
public sealed class HotkeyHost : IDisposable
{
    private readonly Action<Action> _post;
    private readonly ConcurrentDictionary<string, string> _failures = new(StringComparer.Ordinal);
    private readonly List<int> _registered = new();
    private MessageWindow? _window;
    private volatile IReadOnlyList<HotkeyBinding> _bindings = Array.Empty<HotkeyBinding>();
    private volatile bool _stopping;

    public HotkeyHost(Action<Action> post)
    {
        _post = post;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => Pump(ready)) { IsBackground = true, Name = "DradaVo hotkeys" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    public event Action? Changed;

    /// <summary>注册失败的原因；注册成功或没登记过的组合为 null。</summary>
    public string? FailureOf(string chord) => _failures.TryGetValue(chord, out var reason) ? reason : null;

    /// <summary>换一组热键：宿主线程上先注销旧的，再逐个注册新的。</summary>
    public void Register(IReadOnlyList<HotkeyBinding> bindings)
    {
        _bindings = bindings;
        if (_window is { IsAlive: true } window) Native.PostMessage(window.Handle, Native.WM_APP_TICK, Native.TICK_RETRY, 0);
    }

    private void Pump(ManualResetEventSlim ready)
    {
        _window = new MessageWindow(Handle);
        if (_window.LastError is { } error) CaptureLog.Line("[HotkeyService] " + error);
        ready.Set();
        while (!_stopping && _window.IsAlive)
        {
            Native.WaitMessage();
            while (Native.PeekMessage(out var msg, 0, 0, 0, Native.PM_REMOVE))
            {
                Native.TranslateMessage(ref msg);
                Native.DispatchMessage(ref msg);
            }
        }
        Unregister();
        _window.Dispose();
    }

    private bool Handle(uint msg, nint wParam, nint lParam)
    {
        if (msg == Native.WM_HOTKEY)
        {
            var bindings = _bindings;
            var id = (int)wParam;
            if (id >= 1 && id <= bindings.Count) _post(bindings[id - 1].Run);
            return true;
        }
        if (msg == Native.WM_APP_TICK && wParam == Native.TICK_RETRY)
        {
            RegisterAll();
            return true;
        }
        return false;
    }

    private void RegisterAll()
    {
        Unregister();
        _failures.Clear();
        var bindings = _bindings;
        for (var i = 0; i < bindings.Count; i++)
        {
            var chord = bindings[i].Chord;
            if (!HotkeyChord.TryParse(chord, out var modifiers, out var vk))
            {
                _failures[chord] = "无法识别的组合";
                continue;
            }
            if (Native.RegisterHotKey(_window!.Handle, i + 1, modifiers | Native.MOD_NOREPEAT, vk))
            {
                _registered.Add(i + 1);
                continue;
            }
            var err = Marshal.GetLastWin32Error();
            _failures[chord] = err == Native.ERROR_HOTKEY_ALREADY_REGISTERED ? "组合已被别的程序占用" : "RegisterHotKey 失败 err=" + err;
            CaptureLog.Line($"[HotkeyService] {chord}：{_failures[chord]}");
        }
        _post(() => Changed?.Invoke());
    }

    private void Unregister()
    {
        foreach (var id in _registered) Native.UnregisterHotKey(_window!.Handle, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        _stopping = true;
        if (_window is { IsAlive: true } window) Native.PostMessage(window.Handle, Native.WM_APP_TICK, 0, 0);
    }
}
