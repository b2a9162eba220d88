/*
 * Holds the fixed pixel size and default placement for each panel role, together with the rules
 * that say which roles resize, drag by background or take keys. It bounds-checks and normalises
 * the answer panel's size and decides whether a saved X coordinate can be restored. DefaultFor
 * supplies the size, anchor and offsets that Origin turns into a top-left coordinate for a given
 * screen work area. Everything here is pure arithmetic on its arguments.
 */
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 浮层面板的定位参数：像素尺寸 + 锚点 + 水平/垂直偏移。
/// </summary>
public sealed record PanelPlacement(
    PanelSize Size,
    PanelAnchor Anchor,
    double OffsetX,
    double OffsetY);

/// <summary>
/// 浮层面板几何模型：各角色的固定像素尺寸与默认定位，以及定位原点的确定性求值。
/// 纯函数，不依赖 WPF/平台。
/// </summary>
public static class PanelGeometry
{
    // ---- 按角色的固定像素尺寸 -----------
    public static readonly PanelSize ToolbarSize = new(560d, 44d);
    /// <summary>
    /// AnswerSize lies inside the answer bounds below, so NormalizeAnswerSize never replaces it.
    /// </summary>
    public static readonly PanelSize AnswerSize = new(960d, 540d);
    public static readonly PanelSize SettingsSize = new(560d, 640d);
    public static readonly PanelSize HistorySize = new(560d, 480d);
    public static readonly PanelSize LoginSize = new(460d, 600d);
    public static readonly PanelSize PreInterviewSize = new(520d, 560d);

    // ---- 按角色的默认定位参数 -----------

    private static readonly Dictionary<PanelRole, PanelPlacement> Defaults = new()
    {
        [PanelRole.Toolbar] = new PanelPlacement(ToolbarSize, PanelAnchor.Top, OffsetX: 0d, OffsetY: -24d),

        // 答案窗靠显示器右边线，向左偏 24。
        [PanelRole.Answer] = new PanelPlacement(AnswerSize, PanelAnchor.Right, OffsetX: AnswerFirstOffsetX, OffsetY: 0d),
        [PanelRole.Settings] = new PanelPlacement(SettingsSize, PanelAnchor.CenterY, OffsetX: 0d, OffsetY: 0d),
        [PanelRole.History] = new PanelPlacement(HistorySize, PanelAnchor.CenterY, OffsetX: 0d, OffsetY: 0d),
        [PanelRole.Login] = new PanelPlacement(LoginSize, PanelAnchor.CenterY, OffsetX: 0d, OffsetY: 0d),
        [PanelRole.PreInterview] = new PanelPlacement(PreInterviewSize, PanelAnchor.CenterY, OffsetX: 0d, OffsetY: 0d),
    };

    /// <summary>
    /// A role with no entry in Defaults makes the indexer throw KeyNotFoundException.
    /// </summary>
    public static PanelPlacement DefaultFor(PanelRole role) => Defaults[role];
    /// <summary>
    /// The Answer default OffsetX.
    /// </summary>
    public const double AnswerFirstOffsetX = -24d;
    public const double AnswerReflowOffsetX = -40d;

    // ---- 答案窗尺寸上下限 ---------
    public const double AnswerMaxWidth = 1200d;
    /// <summary>
    /// The bounds are inclusive: a width of exactly 1200 is kept, while 1300 x 600 resets to 960 x
    /// 540.
    /// </summary>
    public const double AnswerMaxHeight = 800d;
    public const double AnswerMinWidth = 600d;
    public const double AnswerMinHeight = 280d;

    // 离屏检测阈值：X 坐标不大于它即视为面板被移到屏幕之外。
    public const double OffscreenXThreshold = -5000d;

    /// <summary>只有答案窗可以调整尺寸。</summary>
    public static bool IsResizable(PanelRole role) => role == PanelRole.Answer;

    // ---- 背景拖哪个角色能跑 -----------------------------------------

    /// <summary>
    /// 该不该为此角色监听背景拖窗：除答案窗外都允许。
    /// </summary>
    public static bool AllowsBackgroundDrag(PanelRole role) => role != PanelRole.Answer;

    /// <summary>哪些角色接收宿主按键：设置、登录、面前。</summary>
    public static bool AcceptsKeyboard(PanelRole role)
        => role is PanelRole.Settings or PanelRole.Login or PanelRole.PreInterview;

    /// <summary>
    /// 同上；另外手动输入打开时（answerManualInput=true）答案窗也接收按键。
    /// </summary>
    public static bool AcceptsKeyboard(PanelRole role, bool answerManualInput)
        => AcceptsKeyboard(role)
           || role == PanelRole.Answer && answerManualInput;

    /// <summary>
    /// 答案窗尺寸超出上下限时需要归位到 AnswerSize。
    /// </summary>
    public static bool NeedsAnswerSizeReset(double width, double height)
        => width > AnswerMaxWidth
           || height > AnswerMaxHeight
           || width < AnswerMinWidth
           || height < AnswerMinHeight;

    /// <summary>规格化出真正要用的尺寸：上下限外一律 AnswerSize。</summary>
    public static PanelSize NormalizeAnswerSize(double width, double height)
        => NeedsAnswerSizeReset(width, height)
            ? AnswerSize
            : new PanelSize(width, height);

    /// <summary>
    /// 读到的 X 坐标是否可以直接用来恢复位置：高于离屏阈值才算。
    /// </summary>
    public static bool IsRestorablePosition(double x) => x > OffscreenXThreshold;

    // ---- 定位原点求值(返回左上角 Left/Top)---------------------------

    /// <summary>
    /// 算出面板摆到屏幕某个相对位置时的左上角坐标,不触碰 WPF/Win32。
    /// screenX/screenY/screenWidth/screenHeight 是目标屏的可用区域;size 是被定位面板的像素尺寸;
    /// anchor 选定 (offsetX, offsetY) 相对哪个边/中线计算。
    ///
    /// Top:水平居中,Top = screenY - offsetY;CenterY:水平垂直居中,加上两个偏移;
    /// Right:贴右边线并垂直居中,加上两个偏移。
    /// </summary>
    public static (double X, double Y) Origin(
        double screenX, double screenY, double screenWidth, double screenHeight,
        PanelSize size, PanelAnchor anchor, double offsetX, double offsetY)
    {
        // Worked example on a 1920x1080 work area at (0,0): the answer panel, anchored Right with
        // OffsetX -24, gives X = 1920 - 960 - 24 = 936 and Y = 540 - 270 = 270. The toolbar,
        // anchored Top with OffsetY -24, gives X = 960 - 280 = 680 and Y = 0 - (-24) = 24, so its
        // negative offset moves it down.
        var centerX = screenX + screenWidth / 2d;
        var centerY = screenY + screenHeight / 2d;
        var rightEdge = screenX + screenWidth;

        // Any other anchor value is placed exactly as CenterY is.
        return anchor switch
        {
            PanelAnchor.Top => (centerX - size.Width / 2d + offsetX, screenY - offsetY),
            PanelAnchor.CenterY => (centerX - size.Width / 2d + offsetX, centerY - size.Height / 2d + offsetY),
            PanelAnchor.Right => (rightEdge - size.Width + offsetX, centerY - size.Height / 2d + offsetY),
            _ => (centerX - size.Width / 2d + offsetX, centerY - size.Height / 2d + offsetY),
        };
    }
}
