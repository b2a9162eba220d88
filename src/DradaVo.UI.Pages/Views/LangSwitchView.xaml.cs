/*
 * Language switch control that displays a LangSwitchViewModel by making it the data context; the
 * pages create and host it.
 */
using DradaVo.UI.Pages.ViewModels;
using System.Windows.Controls;

namespace DradaVo.UI.Pages.Views;

/// <summary>
/// 渲染 LangSwitchViewModel 的语言切换用户控件
/// </summary>
public partial class LangSwitchView : UserControl
{
    public LangSwitchView()
    {
        InitializeComponent();
    }

    public LangSwitchView(LangSwitchViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
