/*
 * Reading of one DPI key, as produced by 清单审计.读.
 */
namespace DradaVo.App.Composition;

/// <summary>一个 DPI 声明键的读数。`命名空间对`=命名空间正确；`位置对`=位于 application/windowsSettings 下。</summary>
public sealed record DPI键
{
    public DPI键(string 键, string? 值, bool 命名空间对, bool 位置对)
    {
        this.键 = 键; this.值 = 值; this.命名空间对 = 命名空间对; this.位置对 = 位置对;
    }
    public string 键 { get; init; }
    public string? 值 { get; init; }
    public bool 命名空间对 { get; init; }
    public bool 位置对 { get; init; }
    /// <summary>
    /// A value found in the wrong namespace or outside windowsSettings is still kept, but the key
    /// does not take effect.
    /// </summary>
    public bool 生效 => 值 != null && 命名空间对 && 位置对;
}
