/*
 * Login panel that binds CardLoginViewModel as its data context and hosts a LangSwitchView, built
 * from the injected LangSwitchViewModel, at the top.
 */
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.ViewModels;
using System.Windows.Controls;

namespace DradaVo.UI.Pages.Views;

/// <summary>
/// 卡密登录业务面板。
/// 右上角语言切换由 LangSwitchView 用户控件承载,
/// 其 LangSwitchViewModel 经构造注入
/// </summary>
public partial class CardLoginPage : UserControl, IPanelContent
{
    public CardLoginPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML first, so TopLangSwitchHost exists
    /// before its content is set.
    /// </summary>
    public CardLoginPage(CardLoginViewModel viewModel, LangSwitchViewModel langSwitch)
        : this()
    {
        DataContext = viewModel;
        TopLangSwitchHost.Content = new LangSwitchView(langSwitch);
    }

    public PanelRole Role => PanelRole.Login;

    public PanelSize? PreferredSize => null;

    public void OnAttached()
    {
    }

    public void OnDetached()
    {
    }
}
