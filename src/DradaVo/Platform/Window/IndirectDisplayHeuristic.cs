/*
 * Guesses from an adapter's description whether it drives an indirect or virtual display. It
 * returns true as soon as any entry in a fixed keyword list occurs in the text, and returns false
 * for a null or empty description.
 */
namespace DradaVo.Platform.Window
{
    /// <summary>
    /// **仅用于诊断**——绝不能用作隐身/遮挡/导出的策略输入。
    ///
    /// 按适配器描述里已知的间接显示（IDD）/虚拟显示驱动关键字做粗略判断；
    /// 适配器种类预测不了 Windows 是否会让窗口隐身退化。
    /// </summary>
    public static class IndirectDisplayHeuristic
    {
        private static readonly string[] Hints =
        {
            "DisplayLink", "USB Display", "USB Graphics", "IDDCX",
            "Indirect Display", "Virtual Display", "Virtual Monitor",
            "spacedesk", "Duet", "Luna Display", "Sidecar", "iDisplay",
            "SuperDisplay", "Twomon", "Splashtop Wired", "Amyuni",
            "usbmmidd", "Parsec Virtual"
        };

        public static bool LooksIndirect(string adapterDescription)
        {
            if (string.IsNullOrEmpty(adapterDescription)) return false;
            foreach (var hint in Hints)
            {
                // The match is an ordinal, case-insensitive substring test, so a keyword embedded
                // in a longer adapter name still counts as a hit.
                if (adapterDescription.IndexOf(hint, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
