/*
 * Translates a raw display-affinity value read back from a window into an AffinityState and an
 * anomaly message, and turns SetWindowDisplayAffinity error codes into short text for logs. Both
 * methods are stateless switches, and neither throws on unexpected input.
 */
using System.Globalization;
using DradaVo.Core.Contracts;

namespace DradaVo.Platform.Window
{
    /// <summary>
    /// WDA 常量的**单一事实源**，平台无关、可脱机测试。
    /// 解码只写在这一处，避免字面量散在几处时漏认某个值。
    /// </summary>
    public static class AffinityCodec
    {
        /// <returns>true=可信状态；false=异常（调用方据此记日志）。无论哪种，state 都是可用的枚举值。</returns>
        public static bool TryParse(uint raw, out AffinityState state, out string anomaly)
        {
            // Only 0x00 and 0x11 return true with a null anomaly. Every other value, 0x01
            // included, maps to None, so callers still get a defined state to act on.
            switch (raw)
            {
                case 0x00:
                    state = AffinityState.None;
                    anomaly = null;
                    return true;

                case 0x11:
                    state = AffinityState.ExcludedFromCapture;
                    anomaly = null;
                    return true;

                case 0x01:
                    // 本产品从未发过 WDA_MONITOR。读回它只可能是底层回落，或别的进程改过同一个窗口的 affinity。
                    // 两种都必须上报，绝不能当「未设置」吞掉。
                    state = AffinityState.None;
                    anomaly = "读回 WDA_MONITOR(0x01) —— 本产品从不设置这个值";
                    return false;

                default:
                    state = AffinityState.None;
                    // The hex is uppercase, at least two digits and culture-independent: raw 5
                    // reads 0x05, and raw 0x123 reads 0x123.
                    anomaly = "读回未知 affinity 值 0x" + raw.ToString("X2", CultureInfo.InvariantCulture);
                    return false;
            }
        }

        /// <summary>SetWindowDisplayAffinity 的已知错误码的可读说明；仅供日志，不改变分支行为。</summary>
        public static string DescribeLastError(int err)
        {
            switch (err)
            {
                // Zero yields an empty string, so appending the result to a message adds nothing
                // when there was no error.
                case 0:
                    return string.Empty;
                case 5:
                    return "(5=句柄不属本进程)";
                case 8:
                    return "(8=窗口样式不对，几乎必是 AllowsTransparency=true 的每像素分层窗口)";
                case 87:
                    return "(87=参数或窗口层级问题)";
                default:
                    return "(未知错误码，需上报)";
            }
        }
    }
}
