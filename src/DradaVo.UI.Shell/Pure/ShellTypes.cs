/*
 * Holds the small shared shell types: the light/dark variant and a source that announces changes,
 * the kinds of syntax-highlight tokens, the actions a partial refresh can take on each segment,
 * and the anchors used to place panels.
 */
namespace DradaVo.UI.Shell.Pure;

/// <summary>系统的深浅色变体。</summary>
public enum ThemeVariant
{
    Light,
    Dark,
}

/// <summary>当前深浅色变体的来源；变了才发 Changed。</summary>
public interface ISystemThemeSource
{
    ThemeVariant Current { get; }

    event Action<ThemeVariant>? Changed;
}

/// <summary>代码高亮的记号种类：每种在主题里有自己的 Code.* 颜色。</summary>
public enum CodeTokenKind
{
    /// <summary>
    /// Each name matches a "Code." colour key in ThemePalette; for example Keyword looks up
    /// Code.Keyword.
    /// </summary>
    Plain,
    Keyword,
    ControlFlow,
    Type,
    Function,
    String,
    Number,
    Comment,
    Meta,
    Punctuation,
}

/// <summary>差量刷新里一段的处理方式。</summary>
public enum SegmentAction
{
    Keep,
    AppendProse,
    ReplaceProse,
    ReplaceCode,
}

/// <summary>面板定位的参照：顶边居中、整屏居中、贴右边线。</summary>
public enum PanelAnchor
{
    Top,
    CenterY,
    Right,
}
