/*
 * Theme source whose variant changes only when Switch is called; Changed fires once per real
 * change, so switching to the current variant notifies nothing.
 */
namespace DradaVo.UI.Shell.Theme;
using System;
using DradaVo.UI.Shell.Pure;

/// <summary>
/// 固定变体的来源：不跟随系统。
/// </summary>
public sealed class FixedThemeSource : ISystemThemeSource
{
    public FixedThemeSource(ThemeVariant variant)
    {
        Current = variant;
    }

    public ThemeVariant Current { get; private set; }
    public event Action<ThemeVariant>? Changed;

    /// <summary>切换变体；变了才通知。</summary>
    public void Switch(ThemeVariant variant)
    {
        if (variant == Current)
        {
            return;
        }

        Current = variant;
        Changed?.Invoke(variant);
    }
}
