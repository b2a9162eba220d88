/*
 * Holds what 清单审计.读 extracts from a manifest, as the input to 推断 and 声明了Win10. The two counts let
 * callers check whether every DPI key in the document was claimed.
 */
namespace DradaVo.App.Composition;


/// <summary>清单声明读数。</summary>
public sealed record 清单读数
{
    public 清单读数(DPI键 DpiAware, DPI键 DpiAwareness, IReadOnlyList<string> SupportedOs, bool LongPathAware,
        int 文档里的DPI键总数, int 本审计认领数)
    { this.DpiAware = DpiAware; this.DpiAwareness = DpiAwareness; this.SupportedOs = SupportedOs;
      this.LongPathAware = LongPathAware; this.文档里的DPI键总数 = 文档里的DPI键总数;
      this.本审计认领数 = 本审计认领数; }
    public DPI键 DpiAware { get; init; }
    public DPI键 DpiAwareness { get; init; }
    public IReadOnlyList<string> SupportedOs { get; init; }
    public bool LongPathAware { get; init; }
    /// <summary>清单全文里出现过的 DPI 键总数（含命名空间错、位置错的那些）。</summary>
    public int 文档里的DPI键总数 { get; init; }
    /// <summary>本审计实际认领（读到值）的 DPI 键数。</summary>
    public int 本审计认领数 { get; init; }
    /// <summary>
    /// This is true only when occurrences equal claims: a dpiAware written twice gives a total of 2
    /// but a claim of 1, so it is false.
    /// </summary>
    public bool 账平 => 文档里的DPI键总数 == 本审计认领数;
}
