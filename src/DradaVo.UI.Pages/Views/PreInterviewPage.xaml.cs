/*
 * Pre-interview panel that binds PreInterviewViewModel and hosts a LangSwitchView over that view
 * model's own LangSwitch property, so page and control use one switch instance.
 */
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace DradaVo.UI.Pages.Views;

/// <summary>
/// 面试前准备页业务面板
/// </summary>
public partial class PreInterviewPage : UserControl, IPanelContent
{
    public PreInterviewPage()
    {
        InitializeComponent();
    }

    public PreInterviewPage(PreInterviewViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // Unlike the login page, this page takes the switch from its own view model instead of
        // having it injected separately.
        LangSwitchHost.Content = new LangSwitchView(viewModel.LangSwitch);
    }

    public PanelRole Role => PanelRole.PreInterview;

    public PanelSize? PreferredSize => null;

    public void OnAttached()
    {
    }

    public void OnDetached()
    {
    }
}
