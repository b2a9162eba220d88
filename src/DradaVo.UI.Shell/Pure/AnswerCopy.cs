/*
 * Copies the selection when it is non-empty, otherwise the whole text (null becomes empty), and
 * labels the menu item to match.
 */
namespace DradaVo.UI.Shell.Pure;

public static class AnswerCopy
{
    public static string TextFor(string selected, string whole)
    {
        return string.IsNullOrEmpty(selected) ? whole ?? string.Empty : selected;
    }

    public static string MenuLabel(string selected)
    {
        return string.IsNullOrEmpty(selected) ? "复制本段" : "复制";
    }
}
