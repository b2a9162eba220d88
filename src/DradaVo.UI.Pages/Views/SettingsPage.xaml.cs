/*
 * Settings panel that starts the injected SettingsViewModel's load when attached and refreshes its
 * hotkey summary whenever the page becomes visible.
 */
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.ViewModels;
using System.Windows.Controls;

namespace DradaVo.UI.Pages.Views;

/// <summary>
/// 设置页业务面板。
/// OnAttached 时调用 SettingsViewModel.BeginLoad
/// </summary>
public partial class SettingsPage : UserControl, IPanelContent
{
    /// <summary>
    /// Stays null when only the parameterless constructor runs, which is why every call through it
    /// is null-conditional.
    /// </summary>
    private readonly SettingsViewModel _viewModel;

    public SettingsPage()
    {
        InitializeComponent();
    }

    public SettingsPage(SettingsViewModel viewModel)
        : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;

        /*
         * 页面每次变为可见时刷新快捷键摘要
         */
        IsVisibleChanged += (_, e) =>
        {
            // Only a change to visible triggers the refresh; hiding the page does not.
            if (e.NewValue is true)
            {
                _viewModel?.RefreshHotkeyFeedback();
            }
        };
    }

    public PanelRole Role => PanelRole.Settings;

    public PanelSize? PreferredSize => null;

    public void OnAttached()
    {
        _viewModel?.BeginLoad();
    }

    public void OnDetached()
    {
    }
}
