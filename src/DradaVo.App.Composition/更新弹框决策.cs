/*
 * Stateless helpers that pick the update dialog's buttons and download target from a manifest.
 */
namespace DradaVo.App.Composition;
/// <summary>更新弹框决策。</summary>
public static class 更新弹框决策
{
    /// <summary>
    /// Fallback target used when the manifest's DownloadUrl is null, empty or whitespace.
    /// </summary>
    public const string 官网 = "https://www.product-site.example";
    /// <summary>按钮按弹框处境：强制或交互=只"前往下载"；否则="前往下载"和"稍后"。</summary>
    public static 更新按钮组 按钮(更新清单 清单, bool 交互) => (清单.Mandatory | 交互) ? 更新按钮组.只有前往下载 : 更新按钮组.前往下载和稍后;
    /// <summary>去哪下载：有真实下载地址用地址，没有回退官网。</summary>
    public static string 去哪下载(更新清单 清单) => string.IsNullOrWhiteSpace(清单.DownloadUrl) ? 官网 : 清单.DownloadUrl.Trim();
}
