/*
 * Registers the page-panel services with the dependency injection container: one shared clipboard,
 * transient view models, and four transient pages, all under IPanelContent. Because the pages
 * share that interface, resolving IEnumerable<IPanelContent> yields a new instance of each page,
 * and each page's constructor view models are also created fresh on every resolution.
 */
using System;
using DradaVo.Core.Contracts;
using DradaVo.UI.Pages.ViewModels;
using DradaVo.UI.Pages.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.UI.Pages;

/// <summary>
/// 业务层 DI 装配扩展(Page 面板所需服务)。
/// </summary>
public static class PagesRegistration
{
    public static IServiceCollection AddBusinessPages(this IServiceCollection services)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        /*
         * 复制能力以 IClipboard 单例提供
         */
        services.AddSingleton<IClipboard, WpfClipboard>();

        /*
         * ViewModel 用 Transient,每次解析得到新实例
         */
        services.AddTransient<LangSwitchViewModel>();
        services.AddTransient<CardLoginViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<PreInterviewViewModel>();

        /*
         * IPanelContent 实现类登记 Transient,Page 构造函数所需的
         * ViewModel 由容器按类型注入
         */
        services.AddTransient<IPanelContent, CardLoginPage>();
        services.AddTransient<IPanelContent, SettingsPage>();
        services.AddTransient<IPanelContent, HistoryPage>();
        services.AddTransient<IPanelContent, PreInterviewPage>();

        // Returning the same collection lets registration calls be chained.
        return services;
    }
}
