/*
 * History panel whose only work is binding the injected HistoryViewModel as data context; its
 * attach and detach hooks do nothing, and it requests no preferred size.
 */
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.ViewModels;
using System.Windows.Controls;

namespace DradaVo.UI.Pages.Views;

/// <summary>
/// 面试记录页业务面板
/// </summary>
public partial class HistoryPage : UserControl, IPanelContent
{
    public HistoryPage()
    {
        InitializeComponent();
    }

    public HistoryPage(HistoryViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    public PanelRole Role => PanelRole.History;

    public PanelSize? PreferredSize => null;

    public void OnAttached()
    {
    }

    public void OnDetached()
    {
    }
}
