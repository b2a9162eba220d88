using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.Localization;

public sealed class PageStrings
{
    private readonly AppLang _lang;

    public PageStrings(AppLang lang)
    {
        _lang = lang;
    }

    public AppLang Lang => _lang;

    private string T(string zh, string en) => _lang == AppLang.Zh ? zh : en;

    private string K(L10nKey key) => L10nText.Of(key, _lang);

    public string LangLabelZh => T("简体中文", "Simplified Chinese");
    public string LangLabelEn => "English";

    public string Close => K(L10nKey.PageSettingsClose);
    public string Settings => K(L10nKey.PageSettingsTitle);
    public string SettingsSubtitle => K(L10nKey.PageSettingsSubtitle);
    public string Language => K(L10nKey.PageSettingsLanguageHeader);
    public string UiLanguage => K(L10nKey.PageSettingsUiLanguageLabel);
    public string ListenLanguage => K(L10nKey.PageSettingsListenLanguageLabel);
    public string AiOutputLanguage => K(L10nKey.PageSettingsResponseLanguageLabel);
    public string SaveSettings => K(L10nKey.PageSettingsSaveButton);
    public string Saving => K(L10nKey.PageSettingsSaveBusy);
    public string Saved => K(L10nKey.PageSettingsSaved);

    public string LangSwitchZh => "中";
    public string LangSwitchEn => "EN";
    public string LangSwitchAccessibility => "语言 / Language";

    public string LoginMemberAccess => "MEMBER ACCESS";
    public string LoginTagline =>
        T("卡密授权 · 一机一码 · 云端校验", "Licence key · One device per key · Server verified");

    public string LoginDragHint =>
        T("可拖动窗口 · 点击他处可取消激活", "Drag to move · Click elsewhere to dismiss");

    public string LoginCodeLabel => T("卡密", "Licence key");
    public string LoginCodePlaceholder => "GI-XXXX-XXXX-XXXX-XXXX";
    public string LoginVerifying => T("校验中…", "Verifying…");
    public string LoginActivate => T("授权登录", "Activate");

    public string LoginChipDuration => T("天/周/月/年/永久", "Day / Week / Month / Year / Lifetime");
    public string LoginChipMinuteToken => T("分钟令牌", "Minute token");
    public string LoginChipSingleInstance => T("防多开", "Single instance");

    public string LoginMachineCodeLabel => T("本机机器码（一机一码）", "This device ID (one device per key)");
    public string LoginCopy => T("复制", "Copy");
    public string LoginCopied => T("已复制", "Copied");
    public string LoginForceQuit => T("一键强制关闭软件", "Force quit");

    public string HistoryTitle => K(L10nKey.CompactHistoryButton);
    public string HistorySubtitle =>
        T("本机面试问答可回看（最新在上）", "Local Q&A history (newest first)");
    public string HistoryEmpty => T("暂无本机记录", "No local history yet");

    public string PreTitle => T("面试前准备", "Before interview");
    public string PreSubtitle =>
        T("上传简历、填写公司/职位与注意事项，AI 会按此连贯作答",
          "Resume, company/role, and notes — AI will follow this context");
    public string PreTargetCompany => T("目标公司", "Target company");
    public string PreTargetRole => T("职位 / Role", "Job title / role");
    public string PreFocus => T("让 AI 注意什么（方向 / 强调点）", "What AI should focus on");
    public string PreNoResume => T("尚未上传简历（建议上传）", "No resume yet (recommended)");
    public string PreUploadResume => T("上传/更换简历", "Upload resume");
    public string PreStart => T("进入面试", "Start interview");
    public string PreSkip => T("跳过", "Skip");
    public string PreVerifyStealth => T("验证隐身", "Verify shield");
    public string PreVerifying => T("正在抓屏验证（屏幕边缘会闪一下黄框）…", "Verifying by screen capture (a yellow border may flash)…");
    public string PreVerifyResult(StealthVerdict v) => v switch
    {
        StealthVerdict.Hidden => T("✅ 隐身已自证：抓屏拍不到悬浮窗", "✅ Shield verified: capture cannot see the panels"),
        StealthVerdict.Leaked => T("❌ 未隐身：抓屏能拍到悬浮窗，请勿共享屏幕", "❌ NOT hidden: capture can see the panels"),
        StealthVerdict.BlackBoxed => T("❌ 未隐身：抓屏里是黑框，对方能看出有窗口", "❌ NOT hidden: shows as a black box"),
        _ => T("⚠\uFE0F 没验成（未知 ≠ 通过），可以再试一次", "⚠\uFE0F Could not verify (unknown ≠ pass); try again"),
    };
    public string PreHasResume(string fileName) => T("已有简历：" + fileName, "Resume: " + fileName);

    public string SetLangHint =>
        T("监听语言控制会议语音识别；AI 输出语言控制回答语种（可互不相同）。",
          "Listening language drives speech recognition; AI output language controls answers (they can differ).");

    public string SetSectionPrep => T("面试准备", "Interview prep");
    public string SetTargetCompanyField => T("目标公司（如 Google / 字节）", "Target company");
    public string SetPremiseLabel => T("面试前提 / Prompt（面试前填写）", "Interview premise / prompt");
    public string SetPremiseHint =>
        T("例如：岗位是后端、强调分布式与高并发、英语面试、今天要讲某个项目…",
          "e.g. backend role, emphasize distributed systems, English interview…");
    public string SetCodingLanguage => T("代码语言", "Coding language");
    public string SetResumeNone => T("尚未导入简历", "No resume imported");
    public string SetResumeExtracting => T("识别中…", "Extracting…");
    public string SetResumeUpload => T("上传简历 PDF/DOCX/RTF/TXT", "Upload PDF/DOCX/RTF/TXT");
    public string SetResumeClear => T("一键清除简历", "Clear resume");
    public string SetResumeCleared => T("简历已清除", "Resume cleared");
    public string SetResumeHint =>
        T("支持 PDF（含扫描件 OCR）、DOCX、RTF、TXT；导入后会用 AI 整理摘要。经历题 STAR；编程题会给完整可运行代码（不只思路）。",
          "PDF (OCR for scans), DOCX, RTF and TXT supported; AI polishes the extract. Coding → full runnable code.");
    public string SetResumeImported(string fileName) => T("已导入简历：" + fileName, "Resume: " + fileName);

    public string SetSectionAiEngine => T("AI 引擎", "AI engine");
    public string SetReady => T("已就绪", "Ready");
    public string SetNotReady => T("未就绪", "Not ready");
    public string SetAiEngineHint =>
        T("AI 服务由 DradaVo 内置提供，随卡密自动开通，无需手动配置密钥。若截图分析提示 Invalid API key，点下方修复。",
          "Built-in AI activates with your license. If screenshot analysis shows Invalid API key, tap Repair below.");
    public string SetRepairAi => T("修复 AI 引擎", "Repair AI engine");
    public string SetRepairOk(string screenshotChord) =>
        T("已重置内置 AI 凭证，请再试 " + screenshotChord, "Built-in AI credential reset — try " + screenshotChord + " again");
    public string SetRepairFail => T("内置凭证不可用，请联系客服", "Built-in credential unavailable — contact support");

    public string SetSectionListen => T("会议扬声器监听", "Meeting speaker listen");
    public string SetListenOffHint =>
        T("默认关闭。开启后采集会议系统出声（非麦克风）并自动答题。",
          "Off by default. Captures meeting system audio (not mic) and auto-answers.");
    public string SetListenStatus(string statusText) => T("状态：" + statusText, "Status: " + statusText);
    public string SetListening => T("监听中…", "Listening…");
    public string SetStartListen => T("开启监听", "Start listening");
    public string SetListenRequested => T("已请求开启会议监听", "Listen start requested");
    public string SetStop => T("停止", "Stop");
    public string SetStopped => T("已停止监听", "Stopped");

    public string SetSectionModel => T("模型", "Model");
    public string SetAiProvider => "AI Provider";

    public string SetSectionHotkey => T("快捷键用法", "Hotkey guide");
    public string SetHotkeyNoPermission =>
        T("快捷键未生效：未开辅助功能权限", "Hotkeys off: Accessibility not granted");
    public string SetHotkeyNotHealthy =>
        T("快捷键未生效：组合键可能被别的程序占用", "Hotkeys off: chord may be taken by another app");
    public string SetHotkeyReady => T("快捷键监听已就绪", "Hotkeys ready");

    public string SetHotkeyScreenshotDesc => T("截图分析（避开搜狗 Ctrl+Shift）", "Screenshot (avoids Sogou Ctrl+Shift)");
    public string SetHotkeyAnalyzeDesc => T("分析", "Analyze");
    public string SetHotkeyToggleDesc => T("显示 / 隐藏浮窗", "Show / hide");
    public string SetHotkeyForceQuitDesc => T("强制退出", "Force quit");
    public string SetHotkeyHint =>
        T("格式示例：alt+shift+q 或 ctrl+shift+1。改完点「应用快捷键」或「保存设置」才会生效。\n含 win 键的组合会与系统冲突，填了会自动回落成默认值。",
          "Format e.g. alt+shift+q. Tap Apply or Save to take effect.\nChords containing win clash with the OS and fall back to the default.");

    public string SetApplyHotkeys => T("应用快捷键", "Apply hotkeys");
    public string SetHotkeyApplied(string chord) => T("快捷键已应用：" + chord, "Applied: " + chord);
    public string SetReenableTap => T("重新启用监听", "Re-enable tap");
    public string SetHotkeyStillFailing => T("仍失败：组合键可能被别的程序占用", "Still failing: chord may be taken");

    public string SetScreenshotHotkeyField => T("截图快捷键", "Screenshot hotkey");
    public string SetAnalyzeHotkeyField => T("分析快捷键", "Analyze hotkey");
    public string SetHotkeyInvalidFormat => T("格式无效", "Invalid format");
    public string SetHotkeyInputInvalid(string name) => T(name + "：格式无效", name + ": invalid format");
    public string SetHotkeyBindingFailed(string name, string chord, string reason)
        => T($"{name}（{chord}）未生效：{reason}", $"{name} ({chord}) is not active: {reason}");

    public string SetHotkeyErrors(System.Collections.Generic.IReadOnlyList<string> errors)
        => string.Join(T("；", "; "), errors);

    public string SetSectionAntiCapture => T("防录屏 / 防远程", "Anti-capture");
    public string SetAntiCaptureHint =>
        T("本机始终显示浮窗；靠窗口显示亲和性（WDA_EXCLUDEFROMCAPTURE）让 Zoom「共享窗口」等跳过合成。\n向日葵/ToDesk 推的是整屏画面，会拍到本机所见——无法「本机有、远程无」。测隐身请用 Zoom 共享窗口；用向日葵时请开副屏。\nAlt+Shift+Z 手动显隐。",
          "Local UI always stays visible; display affinity (WDA_EXCLUDEFROMCAPTURE) skips window-share compositing.\nSunflower/ToDesk stream the full framebuffer and will show local UI. Use Zoom window share to verify; for remote desktop use a secondary display.\nAlt+Shift+Z toggles visibility.");
    public string SetThreatDetected(System.Collections.Generic.IReadOnlyList<string> names)
        => T("已检测到：" + string.Join("、", names) + "（密封中，本机仍显示）",
             "Detected: " + string.Join(", ", names) + " (sealed; still visible locally)");
    public string SetSecondaryToggle => T("副屏显示工具栏/答案（向日葵只推主屏时用这个）", "Show toolbar/answer on secondary display");
    public string SetAnswerInputToggle => T("答案窗允许手动输入（实验）", "Allow typing in the answer panel (experimental)");
    public string SetAnswerInputHint =>
        T("开启后用中文输入法时，输入法候选窗可能被截屏/共享看到，请先自测。",
          "With an IME on, its candidate window may show up in screenshots or screen sharing. Test it yourself first.");
    public string SetNoSecondaryDisplay => T("当前未检测到副屏。可接显示器，或用无线投屏（Win+K）。", "No secondary display detected. Plug in a monitor or use wireless display (Win+K).");

    public string SetSectionRedeem => T("代理兑换", "Redeem");
    public string SetRedeemCodeField => "Redeem Code";
    public string SetRedeemButton => T("验证兑换码", "Redeem code");
    public string SetRedeemed => T("兑换成功", "Redeemed");
    public string SetSavedLocallyWithServerError(string serverError)
        => T("语言已本地保存（服务端：" + serverError + "）", "Languages saved locally (server: " + serverError + ")");
}
