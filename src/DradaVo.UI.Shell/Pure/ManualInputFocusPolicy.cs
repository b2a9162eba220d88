namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 手动输入框的聚焦/诊断决策。
/// 这里只放**纯判定与日志文本**;真正触碰 WPF/Win32 的代码留在窗口层。
/// </summary>
public static class ManualInputFocusPolicy
{
    /// <summary>诊断日志前缀:终端里按它 grep 即可看到整条聚焦链路。</summary>
    public const string LogPrefix = "[UiShell] 手动输入";

    /// <summary>
    /// 只有手动输入真正打开、且答案窗尚未激活时才激活答案窗。
    /// </summary>
    public static bool ShouldActivateWindow(bool textInputAllowed, bool windowIsActive)
        => textInputAllowed && !windowIsActive;

    /// <summary>
    /// 只有手动输入真正打开、且点击没落在按钮上、且输入框尚未拿到键盘焦点时才把焦点移过去。
    /// </summary>
    public static bool ShouldFocusBox(bool textInputAllowed, bool clickedButton, bool boxHasKeyboardFocus)
        => textInputAllowed && !clickedButton && !boxHasKeyboardFocus;

    /// <summary>焦点被抢走后的补救:补救进行中时不再重复。</summary>
    public static bool ShouldRestoreFocus(bool textInputAllowed, bool isRestoring, bool boxHasKeyboardFocus)
        => textInputAllowed && !isRestoring && !boxHasKeyboardFocus;

    /// <summary>
    /// 手动输入未打开期间的焦点变化一律不打日志。
    /// </summary>
    public static bool ShouldLog(bool textInputAllowed) => textInputAllowed;

    /// <summary>点击提问框所在区域时打印一行:前台/激活/框状态。</summary>
    public static string ClickLine(bool foregroundIsAnswer, bool windowIsActive, bool boxEnabled, bool boxFocused, bool clickedButton)
        => $"{LogPrefix} 底部输入区收到点击{(clickedButton ? "（按钮）" : string.Empty)}：" +
           $"前台是答案窗={foregroundIsAnswer} 答案窗IsActive={windowIsActive} " +
           $"ManualPromptBox.IsEnabled={boxEnabled} IsKeyboardFocused={boxFocused}";

    /// <summary>激活结论:必须回答「系统有没有真把前台切给本程序」。</summary>
    public static string ActivateLine(bool returned, bool windowIsActiveAfter, bool foregroundIsAnswerAfter)
        => $"{LogPrefix} 答案窗未激活 → Activate() 返回={returned} 之后 IsActive={windowIsActiveAfter} 前台是答案窗={foregroundIsAnswerAfter}" +
           (foregroundIsAnswerAfter ? string.Empty : "  ★系统没让答案窗到前台 —— 键盘仍会进别的程序");

    /// <summary>焦点转移结论:记给进去了没有。</summary>
    public static string FocusBoxLine(string why, bool focusedAfter)
        => $"{LogPrefix} {why}：Keyboard.Focus(提问框) 之后 IsKeyboardFocused={focusedAfter}" +
           (focusedAfter ? string.Empty : "  ★焦点没给进去");

    /// <summary>被动取得焦点的记录。补救那次填 fromRestore=true。</summary>
    public static string GotFocusLine(bool windowIsActive, bool foregroundIsAnswer, bool fromRestore)
        => $"{LogPrefix} 提问框 GotKeyboardFocus{(fromRestore ? "（补救给的，不再回调编排层）" : string.Empty)}：" +
           $"答案窗IsActive={windowIsActive} 前台是答案窗={foregroundIsAnswer}";

    /// <summary>FocusAnswerInput 之后的复核:回答「设完焦点之后到底还在不在」。</summary>
    public static string RecheckLine(bool boxFocused, bool windowIsActive, bool foregroundIsAnswer, string? focusedElement)
        => $"{LogPrefix} FocusAnswerInput 之后复核：IsKeyboardFocused={boxFocused} 答案窗IsActive={windowIsActive} " +
           $"前台是答案窗={foregroundIsAnswer} 当前焦点={focusedElement ?? "null"}" +
           (boxFocused ? string.Empty : "  ★焦点被抢走 → 补救一次");

    /// <summary>最后一个环节:焦点什么时候丢的、丢给了谁。</summary>
    public static string LostFocusLine(string? newFocus, bool windowIsActive, bool foregroundIsAnswer)
        => $"{LogPrefix} 提问框 LostKeyboardFocus：新焦点={newFocus ?? "null（焦点离开了本窗口 / 窗口失活）"} " +
           $"答案窗IsActive={windowIsActive} 前台是答案窗={foregroundIsAnswer}";

    /// <summary>TextChanged 监控:按键是否真的进了输入框 TextBox。只记长度,不记用户输入内容。</summary>
    public static string FirstTextChangeLine(int length)
        => $"{LogPrefix} 本次聚焦后首次 TextChanged：长度={length}（不记内容）";
}
