/*
 * Reports the Windows apps light/dark setting from the current user's registry and keeps it
 * current. The constructor reads the value once and, on Windows, hooks the system preference
 * event. Each General or VisualStyle notification rereads the registry and raises Changed only
 * when the variant differs. Dispose removes that hook once, and only if it was added.
 */
namespace DradaVo.UI.Shell.Theme;
using System;
using DradaVo.UI.Shell.Pure;
using Microsoft.Win32;

/// <summary>
/// 读 HKCU\...\Personalize\AppsUseLightTheme，并监听系统广播。
/// </summary>
public sealed class SystemThemeSource : ISystemThemeSource, IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AppsUseLightTheme = "AppsUseLightTheme";

    public event Action<ThemeVariant>? Changed;

    private ThemeVariant _current;
    private bool _hooked;
    private bool _disposed;

    public SystemThemeSource()
    {
        // The value is read before hooking, so Current is valid even if the hook fails; a failed
        // hook leaves the value fixed at this first read.
        _current = ReadFromRegistry();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
                _hooked = true;
            }
            catch (Exception)
            {
                _hooked = false;
            }
        }
    }

    public ThemeVariant Current => _current;
    // ---------- 监听 ----------

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General
            && e.Category != UserPreferenceCategory.VisualStyle)
        {
            return;
        }

        var now = ReadFromRegistry();
        if (now == _current)
        {
            return;
        }

        _current = now;
        Changed?.Invoke(now);
    }

    // ---------- 注册表 ----------

    private static ThemeVariant ReadFromRegistry()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ThemeVariant.Dark;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            if (key?.GetValue(AppsUseLightTheme) is int v)
            {
                // The value is read back as an int: 0 means dark and any other value light. A
                // missing key or value, a non-int value or a read error all end at the Light
                // return below, while a non-Windows system gets Dark.
                return v == 0 ? ThemeVariant.Dark : ThemeVariant.Light;
            }
        }
        catch (Exception)
        {
            // 读不到就回落到浅色。
        }

        return ThemeVariant.Light;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!_hooked)
        {
            return;
        }

        try
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }
        catch (Exception)
        {
        }
    }
}
