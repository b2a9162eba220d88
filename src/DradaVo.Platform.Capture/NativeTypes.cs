/*
 * Holds the interop layouts for registering and pumping a message-only host window, plus the
 * capture module's log outlet. WNDCLASSEX and MSG are marshalled field by field in declared order,
 * so reordering or retyping a field breaks the native calls that take them. CaptureLog forwards
 * each line to one settable, process-wide sink and drops lines while none is set.
 */
using System;
using System.Runtime.InteropServices;
using DradaVo.Core.Contracts;

namespace DradaVo.Platform.Capture;

/// <summary>窗口过程：HWND_MESSAGE 宿主窗口的回调签名。</summary>
internal delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

/// <summary>
/// RegisterClassEx 的窗口类描述，布局与 Win32 WNDCLASSEXW 一致。
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WNDCLASSEX
{
    /// <summary>
    /// Must be set to the marshalled size of this struct before RegisterClassEx, or Win32 rejects
    /// the class.
    /// </summary>
    public int cbSize;
    public uint style;
    /// <summary>
    /// Marshalled as a native function pointer; the delegate instance must stay reachable for as
    /// long as the class is registered, or the GC can collect it under the native callback.
    /// </summary>
    public WndProcDelegate lpfnWndProc;
    public int cbClsExtra;
    public int cbWndExtra;
    public nint hInstance;
    public nint hIcon;
    public nint hCursor;
    public nint hbrBackground;
    public string lpszMenuName;
    public string lpszClassName;
    public nint hIconSm;
}

/// <summary>
/// 线程消息队列里的一条消息，布局与 Win32 MSG 一致。
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MSG
{
    public nint hwnd;
    public uint message;
    public nint wParam;
    public nint lParam;
    public uint time;
    public int ptX;
    public int ptY;
}

/// <summary>
/// 截图与热键模块的日志出口：Shot 记截图/图像处理，Line 记其余。没接上日志时丢掉。
/// </summary>
public static class CaptureLog
{
    /// <summary>
    /// Static and shared by every caller; null means lines are discarded.
    /// </summary>
    public static ILogSink? Sink { get; set; }

    /// <summary>
    /// Adds the "[Capture] " prefix and then goes through Line, so it obeys the same null-sink
    /// rule.
    /// </summary>
    public static void Shot(string line) => Line("[Capture] " + line);

    public static void Line(string line) => Sink?.Write(line);
}
