/*
 * Declares the GDI and user32 imports that screen capture needs to build an off-screen copy of the
 * desktop, plus the call a message loop uses to block until the thread has a new message.
 */
using System.Runtime.InteropServices;

namespace DradaVo.Platform.Capture;

/// <summary>
/// 截屏（BitBlt 路径）与热键消息循环还要用到的 Win32 声明。
/// </summary>
internal static partial class Native
{
    /// <summary>
    /// SetLastError lets a caller read Marshal.GetLastWin32Error after this returns a zero handle.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint obj);

    /// <summary>
    /// A bitmap still selected into a device context cannot be deleted, so select the previous
    /// object back first.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>阻塞到线程队列里有新消息。</summary>
    [DllImport("user32.dll")]
    public static extern bool WaitMessage();
}
