namespace DradaVo.UI.Pages;

/// <summary>
/// 重置本机缓存的内置 AI 凭证。
/// </summary>
public interface IAiEngineRepair
{
    /// <summary>返回：是否成功重算出内置凭证。</summary>
    bool RefreshBuiltInKey();
}
