/*
 * Clipboard service that writes text through the WPF Clipboard and treats null as empty text.
 */
using System.Runtime.InteropServices;

namespace DradaVo.UI.Pages;

/// <summary>
/// IClipboard 的 WPF 实现
/// </summary>
public sealed class WpfClipboard : IClipboard
{
    public void SetText(string? text)
    {
        // A COMException ends the call silently, so callers get no signal that the copy failed.
        try
        {
            System.Windows.Clipboard.SetText(text ?? string.Empty);
        }
        catch (COMException)
        {
            // 剪贴板被其他进程占用时忽略（远程桌面等环境偶发）
        }
    }
}
