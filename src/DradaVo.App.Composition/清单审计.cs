/*
 * Parses a manifest XML string into a 清单读数, then derives the DPI level and Win10 support from that
 * reading, with no side effects. 读 does all the XML work; 推断 and 声明了Win10 only inspect its result.
 * Malformed XML surfaces as the parser's exception rather than an empty reading.
 */
namespace DradaVo.App.Composition;

using System.Xml;
using System.Xml.Linq;

/// <summary>
/// 清单声明读数（纯函数）。读 manifest xml 里的 DPI 键与 supportedOS，不吞 XmlException。
/// </summary>
public static class 清单审计
{
    public static readonly XNamespace AsmV3 = "urn:schemas-microsoft-com:asm.v3";
    public static readonly XNamespace Smi2005 = "http://schemas.microsoft.com/SMI/2005/WindowsSettings";
    public static readonly XNamespace Smi2016 = "http://schemas.microsoft.com/SMI/2016/WindowsSettings";
    public static readonly XNamespace CompatV1 = "urn:schemas-microsoft-com:compatibility.v1";

    /// <summary>
    /// 声明了Win10 compares this case-insensitively against each trimmed supportedOS Id.
    /// </summary>
    public const string Win10Guid = "{8e0f7a12-bfb3-4fe8-b9a5-48fd50a15a9a}";

    /// <summary>
    /// These local names are counted across the whole document, in any namespace or position, to
    /// get the balance total.
    /// </summary>
    static readonly string[] DPI键局部名 = ["dpiAware", "dpiAwareness"];

    /// <summary>读 manifest（xml 字符串）为结构化读数。</summary>
    public static 清单读数 读(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var doc = XDocument.Parse(xml);

        // 声明出现在 asm.v3 `application/windowsSettings` 下（SMI/2005、SMI/2016 等命名空间）
        var window = doc.Descendants(AsmV3 + "application").SelectMany(a => a.Elements(AsmV3 + "windowsSettings")).ToList();
        // Only direct children of windowsSettings count as correctly placed; deeper elements are
        // found only by the whole-document search.
        var 生效子元素 = window.SelectMany(w => w.Elements()).ToList();

        // Tries four tiers in order: right name and namespace under windowsSettings, then right
        // name in any namespace there, then right name anywhere in the document, then nothing. The
        // first element found in the first matching tier wins.
        DPI键 读键(string 局部名, XNamespace 正确命名空间)
        {
            var 命中 = 生效子元素.FirstOrDefault(e => e.Name.LocalName == 局部名 && e.Name.Namespace == 正确命名空间);
            if (命中 != null) return new(局部名, 命中.Value.Trim(), 命名空间对: true, 位置对: true);
            命中 = 生效子元素.FirstOrDefault(e => e.Name.LocalName == 局部名);
            if (命中 != null) return new(局部名, 命中.Value.Trim(), 命名空间对: false, 位置对: true);   // 正确"位置"，但漏写/错写命名空间
            var 别处 = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == 局部名);
            if (别处 != null) return new(局部名, 别处.Value.Trim(), 命名空间对: 别处.Name.Namespace == 正确命名空间, 位置对: false);
            return new(局部名, null, 命名空间对: false, 位置对: false);
        }

        var dpiAware = 读键("dpiAware", Smi2005);
        var dpiAwareness = 读键("dpiAwareness", Smi2016);

        // 全文里出现过的 DPI 键（含错命名空间、错位置）——用以**账平**"清单里有的 vs 本审计认领的"
        var 文档里的DPI键总数 = doc.Descendants().Count(e => DPI键局部名.Contains(e.Name.LocalName, StringComparer.Ordinal));
        // This is at most 2, since each key yields one reading. A key found only in the wrong
        // place still counts, because its value is non-null.
        var 本审计认领数 = (dpiAware.值 != null ? 1 : 0) + (dpiAwareness.值 != null ? 1 : 0);

        var supportedOs = doc.Descendants(CompatV1 + "supportedOS")
            .Select(e => (string?)e.Attribute("Id"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!.Trim())
            .ToList();

        // This needs the SMI/2016 namespace and direct placement under windowsSettings. The
        // comparison ignores case and surrounding whitespace.
        var longPathAware = 生效子元素.Any(e => e.Name == Smi2016 + "longPathAware"
            && string.Equals(e.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase));

        return new(dpiAware, dpiAwareness, supportedOs, longPathAware, 文档里的DPI键总数, 本审计认领数);
    }

    /// <summary>读数 → DPI awareness 档位（用 dpiAwareness 优先，回落 dpiAware）。</summary>
    public static DPI结果 推断(清单读数 读数)
    {
        if (读数 == null) throw new ArgumentNullException(nameof(读数));
        if (读数.DpiAwareness.生效)
        {
            // The value is a comma list and the first recognised token decides;
            // "PerMonitorV2,PerMonitor" gives level 2 with V2 true. If no token is recognised,
            // control falls through to dpiAware.
            foreach (var 值 in (读数.DpiAwareness.值 ?? string.Empty).Split(','))
            {
                switch (值.Trim().ToLowerInvariant())
                {
                    case "permonitorv2": return new(2, true, "dpiAwareness=PerMonitorV2");
                    case "permonitor": return new(2, false, "dpiAwareness=PerMonitor（V1）");
                    case "system": return new(1, false, "dpiAwareness=System");
                    case "unaware": case "unawaregdiscaled": return new(0, false, "dpiAwareness=Unaware");
                }
            }
        }
        if (读数.DpiAware.生效)
        {
            var 值 = (读数.DpiAware.值 ?? string.Empty).Trim().ToLowerInvariant();
            if (值 == "true/pm" || 值 == "per monitor") return new(2, false, "只有 dpiAware=true/pm → PerMonitor **V1**（退化）");
            if (值 == "true") return new(1, false, "dpiAware=true → System Aware");
            // Any other value, including "false", maps to level 0.
            return new(0, false, $"dpiAware={读数.DpiAware.值 ?? "?"}");
        }
        return new(0, false, "清单里没有生效的 DPI 声明");
    }

    /// <summary>清单是否声明了 Win10 GUID。</summary>
    public static bool 声明了Win10(清单读数 读数)
    {
        if (读数 == null) throw new ArgumentNullException(nameof(读数));
        return 读数.SupportedOs.Any(id => string.Equals(id, Win10Guid, StringComparison.OrdinalIgnoreCase));
    }
}
