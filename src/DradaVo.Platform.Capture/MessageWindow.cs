/*
 * Hosts a hidden message-only window whose window procedure hands each message to a
 * caller-supplied handler, along with shared Win32 interop. The constructor registers a uniquely
 * named window class and creates the window under HWND_MESSAGE. Failures go into LastError instead
 * of being thrown, so callers check IsAlive or Handle. Dispose destroys the window and then
 * unregisters the class. Native gathers the P/Invoke declarations and constants, and
 * TryMakeProcessDpiAware picks the strongest DPI awareness the system accepts.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DradaVo.Platform.Capture;

/// <summary>
/// 消息专用窗口（HWND_MESSAGE）：不可见、不占桌面、不是任何人的父窗口，
/// 但有自己的消息队列 —— 必须在它所属的那条线程上建、在那条线程上 Dispose。
///
/// 回调是非托管函数指针，delegate 必须被字段持住再传给 Win32，
/// 否则只是局部变量 → GC 回收 delegate → 窗口还活着时回调就失效。
/// </summary>
internal sealed class MessageWindow : IDisposable
{
    /// <summary>
    /// Returning true marks the message as handled; WndProc then returns zero and skips default
    /// processing.
    /// </summary>
    public delegate bool MessageHandler(uint msg, nint wParam, nint lParam);

    private readonly WndProcDelegate _procRef;
    private readonly string _className;
    private readonly nint   _hInstance;
    private readonly MessageHandler _handler;
    /// <summary>
    /// This is non-zero only while the class is registered, and Dispose uses it to decide whether
    /// to unregister.
    /// </summary>
    private ushort _atom;
    /// <summary>
    /// Zero when creation failed or after Dispose.
    /// </summary>
    private nint _hwnd;
    private bool _disposed;

    public nint Handle => _hwnd;
    /// <summary>
    /// The managed id of the thread that ran the constructor.
    /// </summary>
    public int OwnerThreadId { get; }

    /// <summary>建失败时记下原因，别吞掉。</summary>
    public string LastError { get; private set; }

    public MessageWindow(MessageHandler handler)
    {
        _handler = handler;
        OwnerThreadId = Thread.CurrentThread.ManagedThreadId;
        _procRef = WndProc;
        // The GUID suffix gives each instance its own class name, because registering a class name
        // that already exists fails.
        _className = "DradaVoHotkeyHost_" + Guid.NewGuid().ToString("N");

        try
        {
            _hInstance = Native.GetModuleHandle(null);
            var wc = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                style = 0,
                lpfnWndProc = _procRef,
                cbClsExtra = 0,
                cbWndExtra = 0,
                hInstance = _hInstance,
                hIcon = nint.Zero,
                hCursor = nint.Zero,
                hbrBackground = nint.Zero,
                lpszMenuName = null,
                lpszClassName = _className,
                hIconSm = nint.Zero,
            };
            // On failure the constructor returns early and leaves _hwnd at zero, so IsAlive reads
            // false.
            _atom = Native.RegisterClassEx(ref wc);
            if (_atom == 0)
            {
                // GetLastWin32Error is meaningful here because the import is declared with
                // SetLastError.
                LastError = "RegisterClassEx 失败 err=" + Marshal.GetLastWin32Error();
                return;
            }
            // HWND_MESSAGE 父窗口 = 只收消息不画、不进任务栏、不枚举。
            _hwnd = Native.CreateWindowEx(0, _className, "DradaVo hotkey host",
                0, 0, 0, 0, 0, Native.HWND_MESSAGE, nint.Zero, _hInstance, nint.Zero);
            // Position and size are all zero because a message-only window is never drawn. A zero
            // handle means creation failed.
            if (_hwnd == nint.Zero)
                LastError = "CreateWindowEx(HWND_MESSAGE) 失败 err=" + Marshal.GetLastWin32Error();
        }
        catch (Exception ex)
        {
            LastError = "建宿主窗口时抛了 " + ex.GetType().Name + "：" + ex.Message;
        }
    }

    /// <summary>
    /// IsWindow also catches a handle that was destroyed elsewhere while _hwnd is still set.
    /// </summary>
    public bool IsAlive => _hwnd != nint.Zero && Native.IsWindow(_hwnd);

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            if (_handler(msg, wParam, lParam)) return nint.Zero;
        }
        catch (Exception ex)
        {
            // 处理器的异常不能穿出 WndProc：记一笔后走默认处理。
            CaptureLog.Line("[HotkeyService] WndProc 里出异常（已吞并记录）：" + ex.Message);
        }
        // Messages the handler did not handle, and messages whose handler threw, both end up in
        // DefWindowProc.
        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // The window is destroyed first because a class cannot be unregistered while any
            // window of it still exists.
            if (_hwnd != nint.Zero) { Native.DestroyWindow(_hwnd); _hwnd = nint.Zero; }
            if (_atom != 0) { Native.UnregisterClass(_className, _hInstance); _atom = 0; }
        }
        catch (Exception ex)
        {
            CaptureLog.Line("[HotkeyService] 拆卸宿主窗口时出异常（已吞并记录）：" + ex.Message);
        }
    }
}

/// <summary>
/// 坐标类型：布局等价于 Win32 RECT，但不需要 System.Drawing 依赖。
/// </summary>
internal struct RECT
{
    /// <summary>
    /// The fields follow Win32 RECT order. Right and Bottom are exclusive, so Width is Right minus
    /// Left. Example: (10,20)-(110,70) prints as 100x50.
    /// </summary>
    public int Left, Top, Right, Bottom;
    public int Width => Right - Left;
    public int Height => Bottom - Top;
    public override string ToString() => $"({Left},{Top})-({Right},{Bottom}) {Width}x{Height}";
}

/// <summary>
/// P/Invoke 声明集中在这里，单一出处。
/// </summary>
internal static partial class Native
{
    // ---------- 绑定层：热键 ----------
    public const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Win32 error codes for a hotkey combination that is already taken and for unregistering a
    /// hotkey that was never registered.
    /// </summary>
    public const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;
    public const int ERROR_HOTKEY_NOT_REGISTERED = 1419;
    /// <summary>
    /// A modifier flag that stops a held key combination from sending repeated WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    // 平台层：消息泵 + 线程内投递的控制消息
    public const uint PM_REMOVE = 0x0001;
    public const uint WM_APP = 0x8000;
    /// <summary>
    /// WM_APP and above are reserved for application-private messages, so this value cannot clash
    /// with system messages.
    /// </summary>
    public const uint WM_APP_TICK = WM_APP + 1;   // 定时器/重试
    public const int TICK_HEALTH = 1;
    public const int TICK_RETRY = 2;

    // ---------- 平台层·屏幕识别：窗口合同 ----------
    public const uint WDA_NONE = 0x00;
    /// <summary>
    /// Display affinity values as reported by GetWindowDisplayAffinity; the second one keeps a
    /// window out of screen capture.
    /// </summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const uint GA_ROOT = 2;

    public const int SM_CXSCREEN = 0;
    public const int SM_CYSCREEN = 1;
    public const int SM_CMONITORS = 80;

    // GDI 常量：BitBlt 参数
    public const uint SRCCOPY = 0x00CC0020;
    public const uint CAPTUREBLT = 0x40000000;
    /// <summary>
    /// The parent value that makes CreateWindowEx build a message-only window.
    /// </summary>
    public static readonly nint HWND_MESSAGE = new nint(-3);

    /// <summary>
    /// SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)。
    /// 必须在第一个窗口/DC 被创建之前调用。
    /// </summary>
    public static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new nint(-4);

    /// <summary>
    /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error, for
    /// example the hotkey error codes above.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    // ---------- 平台层 ----------

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern ushort RegisterClassEx([In] ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool UnregisterClass(string lpClassName, nint hInstance);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight,
        nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>查模块句柄。lpModuleName 传 null = 返回当前 EXE 自己的实例句柄。</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandle(string lpModuleName);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool IsWindow(nint hWnd);

    /// <summary>
    /// With PM_REMOVE the message is taken off the queue, so a pump can drain the queue without
    /// blocking.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint DispatchMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetAncestor(nint hWnd, uint gaFlags);

    /// <summary>是否可见（不含被遮挡）。</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetDesktopWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint GetWindowDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>
    /// SRCCOPY copies pixels, and combining it with CAPTUREBLT makes the copy include layered
    /// windows.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool BitBlt(nint hdcDest, int x, int y, int w, int h, nint hdcSrc, int sx, int sy, uint rop);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetProcessDpiAwarenessContext(nint value);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetProcessDPIAware();

    /// <summary>
    /// 返回实际生效的感知级别描述；两种方式都没成时返回失败说明。
    /// </summary>
    public static string TryMakeProcessDpiAware()
    {
        try
        {
            // This is tried first. A false return, for example when awareness was already set,
            // falls through to the system-aware call.
            var v2 = SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            if (v2) return "PerMonitorV2";
        }
        catch (EntryPointNotFoundException) { /* 旧系统没有这个入口 */ }
        // EntryPointNotFoundException means user32 lacks that export, so the next method is tried.
        try
        {
            if (SetProcessDPIAware())
                return "SystemAware(兜底)";
        }
        catch (EntryPointNotFoundException) { /* 连这个入口都没有的系统 */ }
        // Reached when both calls fail or are missing; the method reports the outcome as a string
        // instead of throwing.
        return "失败（坐标可能被虚拟化，截图几何不可信）";
    }

}
