/*
 * Holds the interview context (target company, role, coding language, premise and an imported
 * resume). The text fields are persisted through preferences and the resume body through the
 * resume store. Every setter writes its field and raises PropertyChanged under the single name
 * State, so listeners re-read one snapshot record. ImportResumeAsync runs the file dialog and
 * extracts text by extension (for PDFs, the text layer first, then OCR). It may then have the AI
 * chat tidy the text, saves it, and updates the file name and resume flag. PromptContextBlock
 * turns the current values and a truncated resume into a Chinese or English prompt section.
 */
using System.ComponentModel;
using System.Diagnostics;
using DradaVo.Core.Chat.Resume;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

/// <summary>目标公司 / 职位 / 面试前提 / 导入简历（导入解码 + PDF OCR 走 <see cref="IPdfTextExtractor"/>）。</summary>
public sealed class InterviewContextStore : IInterviewContextStore, INotifyPropertyChanged
{
    private readonly IPreferences _preferences;
    private readonly IResumeStore _resumeStore;
    private readonly IFilePicker _picker;
    private readonly IPanelHost _panels;
    private readonly IPdfTextExtractor _pdf;
    private readonly ILogSink _log;
    /// <summary>
    /// Explicitly assigned AI chat; while it is null the AiChat getter falls back to the resolver
    /// delegate.
    /// </summary>
    private IAIChat? _aiChat;

    /// <summary>整理简历摘要用（<see cref="IAIChat.PolishResumeTextAsync"/>）；导入会话中途重建时由宿主写 <see cref="AiChat"/>。</summary>
    public IAIChat? AiChat
    {
        // An assigned value wins; otherwise the resolver runs on every read, so each read can
        // return a newer AI instance. With neither set the result is null, and import then skips
        // polishing.
        get => _aiChat ?? _resolveAiChat?.Invoke();
        set => _aiChat = value;
    }
    private readonly Func<IAIChat?>? _resolveAiChat;

    private string _targetCompany = "";
    private string _targetRole = "";
    private string _codingLanguage = CodingLanguages.Default;
    private string _interviewPremise = "";
    private string _resumeFileName = "";
    /// <summary>
    /// Seeded from resumeStore.Exists at construction, then kept in step by import, by ClearResume,
    /// and by ResumeText when the stored text turns out to be missing.
    /// </summary>
    private bool _hasResume;
    /// <summary>
    /// True only while ImportResumeAsync is between its SetIsImporting calls; exposed through
    /// State.
    /// </summary>
    private bool _isImportingResume;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="resolveAiChat">可选；未给 <see cref="AiChat"/> 赋值时运行时返回当前 AI。</param>
    public InterviewContextStore(
        IPreferences preferences,
        IResumeStore resumeStore,
        IFilePicker picker,
        IPanelHost panels,
        IPdfTextExtractor pdf,
        ILogSink? log = null,
        Func<IAIChat?>? resolveAiChat = null)
    {
        _resolveAiChat = resolveAiChat;
        _preferences = preferences;
        _resumeStore = resumeStore;
        _picker = picker;
        _panels = panels;
        _pdf = pdf;
        _log = log ?? NullLogSink.Instance;

        // Missing preference keys fall back to empty strings, and the coding language to
        // CodingLanguages.Default, so each field starts non-null.
        _targetCompany = preferences.TryGetString(ChatConstants.PrefKeyTargetCompany) ?? "";
        _targetRole = preferences.TryGetString(ChatConstants.PrefKeyTargetRole) ?? "";
        _codingLanguage = preferences.TryGetString(ChatConstants.PrefKeyCodingLanguage) ?? CodingLanguages.Default;
        _resumeFileName = preferences.TryGetString(ChatConstants.PrefKeyResumeFileName) ?? "";
        _interviewPremise = preferences.TryGetString(ChatConstants.PrefKeyInterviewPremise) ?? "";
        _hasResume = resumeStore.Exists;
    }

    /// <summary>
    /// Builds a fresh record on every read; every change notification in this class uses the name
    /// State, so bindings re-read the whole snapshot.
    /// </summary>
    public InterviewContextState State => new(
        _targetCompany,
        _targetRole,
        _codingLanguage,
        _interviewPremise,
        _resumeFileName,
        _hasResume,
        _isImportingResume);

    /// <summary>
    /// These setters store, persist and raise State even when the value is unchanged; values are
    /// saved as given and only trimmed later in PromptContextBlock.
    /// </summary>
    public void SetTargetCompany(string value) => SetPreference(ref _targetCompany, value, ChatConstants.PrefKeyTargetCompany);
    public void SetTargetRole(string value) => SetPreference(ref _targetRole, value, ChatConstants.PrefKeyTargetRole);
    public void SetCodingLanguage(string value) => SetPreference(ref _codingLanguage, value, ChatConstants.PrefKeyCodingLanguage);
    public void SetInterviewPremise(string value) => SetPreference(ref _interviewPremise, value, ChatConstants.PrefKeyInterviewPremise);

    /// <summary>按 maxChars 截断；超限追加 "\n…(已截断)"。</summary>
    public string ResumeText(int maxChars = ChatConstants.ResumePromptLimit)
    {
        // Skips reading the store entirely while the flag says there is no resume.
        if (!_hasResume) return "";
        var raw = _resumeStore.ReadText();
        // A null read means the stored text is gone, so the flag is cleared (raising State) and
        // later calls return at the first check.
        if (raw is null) { SetHasResume(false); return ""; }
        var t = raw.Trim();
        // Example: with maxChars 10 and a trimmed text of 25 units, the result is the first 10
        // units plus the marker, so the output is longer than maxChars by the marker's length.
        if (TextUnits.Count(t) <= maxChars) return t;
        return TextUnits.Prefix(t, maxChars) + "\n…(已截断)";
    }

    /// <summary>面试前提 + 目标公司 + 职位 + 编程语言 + [简历]。</summary>
    public string PromptContextBlock(AppLang lang)
    {
        // Sections go in a fixed order (premise, company, role, coding language, resume) and are
        // joined with blank lines. Premise, company, role and resume are left out when empty after
        // trimming, but the coding-language line is always added.
        var parts = new List<string>();
        var premise = _interviewPremise.Trim();
        if (premise.Length > 0)
            parts.Add(lang == AppLang.Zh ? "面试前提 / 用户补充（务必遵守）：\n" + premise : "Interview premise / user notes (must follow):\n" + premise);
        var company = _targetCompany.Trim();
        if (company.Length > 0)
            parts.Add(lang == AppLang.Zh
                ? "目标公司：" + company + "。回答风格、案例与术语尽量贴近该公司面试习惯。"
                : "Target company: " + company + ". Align tone and examples with that company's interviews.");
        var role = _targetRole.Trim();
        if (role.Length > 0)
            parts.Add(lang == AppLang.Zh
                ? "目标职位：" + role + "。回答贴合该岗位要求。"
                : "Target role: " + role + ". Align answers with this job.");
        parts.Add(lang == AppLang.Zh
            ? "编程题默认使用 " + _codingLanguage + "（除非题目明确要求其他语言）。"
            : "For coding questions default to " + _codingLanguage + " unless the question requires another language.");
        // Uses the default ResumePromptLimit, and may clear the resume flag as a side effect if
        // the stored text has vanished.
        var resume = ResumeText();
        if (resume.Length > 0)
            parts.Add(lang == AppLang.Zh
                ? "候选人简历（经历题优先引用，勿编造简历没有的内容）：\n" + resume
                : "Candidate resume (prefer facts from it; do not invent):\n" + resume);
        return string.Join("\n\n", parts);
    }

    public async Task<string> ImportResumeAsync()
    {
        // The panel host prepares before the dialog; Task.Yield then makes the rest run as a later
        // continuation after the caller has regained control.
        _panels.PrepareForFileDialog();
        await Task.Yield();
        PickedFile? picked;
        try
        {
            picked = await _picker.PickResumeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Restoring in finally brings the panels back even when the picker throws.
            _panels.RestoreAfterFileDialog();
        }
        // A null pick counts as cancellation and returns before the importing flag is ever set.
        if (picked is null)
        {
            _log.Write("[Resume] 用户取消选择");
            return "已取消";
        }

        var sw = Stopwatch.StartNew();
        _log.Write($"[Resume] 选中 .{picked.Extension.TrimStart('.').ToLowerInvariant()} {picked.Bytes.Length} 字节，开始提取");
        // From here on, the outer finally resets the importing flag on every return path,
        // including the early Done returns.
        SetIsImporting(true);
        try
        {
            // The DOCX and plain-text decoders get a copied array, while the PDF path is given the
            // original memory.
            var bytes = picked.Bytes.ToArray();
            var ext = picked.Extension.TrimStart('.').ToLowerInvariant();

            string cleaned;
            try
            {
                // The extension is matched without its dot and in lower case. .doc is refused,
                // .rtf is decoded and then passed through the RTF extractor, and any unlisted
                // extension is decoded as plain text.
                switch (ext)
                {
                    case "pdf":
                        cleaned = await ExtractPdfSmartAsync(picked.Bytes).ConfigureAwait(false);
                        break;
                    case "docx":
                        cleaned = DocxTextExtractor.Extract(bytes);
                        break;
                    case "doc":
                        return Done("暂不支持老版 .doc，请用 Word/Pages 另存为 .docx 或 PDF 后再导入", null, sw);
                    case "rtf":
                        cleaned = RtfTextExtractor.Extract(ResumeTextDecoder.Decode(bytes));
                        break;
                    default:
                        cleaned = ResumeTextDecoder.Decode(bytes);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any extraction exception, including the PDF path's InvalidDataException, becomes
                // a user message and nothing is written.
                return Done("解析失败：" + ex.Message, null, sw);
            }
            cleaned = cleaned.Trim();

            _log.Write($"[Resume] 提取完成 {TextUnits.Count(cleaned)} 字（累计 {sw.ElapsedMilliseconds} ms）");
            // Text shorter than ResumeMinChars is rejected before any AI call or save.
            if (TextUnits.Count(cleaned) < ChatConstants.ResumeMinChars)
                return Done("未能提取到足够文字（可能是加密 PDF / 纯图片质量过低）", null, sw);

            var chat = AiChat;
            // Polishing needs a configured AI and more than ResumePolishMinChars units; otherwise
            // the extracted text is saved as is.
            if (chat is { IsConfigured: true } && TextUnits.Count(cleaned) > ChatConstants.ResumePolishMinChars)
            {
                var polishStart = sw.ElapsedMilliseconds;
                _log.Write("[Resume] AI 整理开始");
                try
                {
                    cleaned = await chat.PolishResumeTextAsync(cleaned).ConfigureAwait(false);
                    _log.Write($"[Resume] AI 整理完成（{sw.ElapsedMilliseconds - polishStart} ms）");
                }
                catch (Exception ex)
                {
                    // A polish failure is logged by exception type only and the unpolished text is
                    // kept, so the import still goes on to save.
                    _log.Write($"[SelviDex] polish resume failed, keep raw text: {ex.GetType().Name}（{sw.ElapsedMilliseconds - polishStart} ms）");
                }
            }

            // WriteText reports failure as a non-null string; in that case the file name and
            // resume flag keep their previous values.
            var writeErr = _resumeStore.WriteText(cleaned);
            if (writeErr is not null) return Done("保存失败：" + writeErr, null, sw);
            SetResumeFileName(picked.FileName);
            SetHasResume(true);
            // The user message carries the file name, while the log line carries only the
            // extension.
            return Done($"已导入并提取：{_resumeFileName}（{TextUnits.Count(cleaned)} 字）", $"已导入并提取：.{ext}（{TextUnits.Count(cleaned)} 字）", sw);
        }
        finally
        {
            SetIsImporting(false);
        }
    }

    /// <summary>
    /// Removes the stored text and clears the persisted file name and the flag; company, role,
    /// language and premise are kept.
    /// </summary>
    public void ClearResume()
    {
        _resumeStore.Delete();
        SetResumeFileName("");
        SetHasResume(false);
    }

    // 智能 PDF 解析：文字层优先，不足时 OCR

    private async Task<string> ExtractPdfSmartAsync(ReadOnlyMemory<byte> pdf)
    {
        // A text layer with at least PdfTextLayerMinChars units is returned without running OCR.
        var layered = _pdf.ExtractTextLayer(pdf);
        if (layered is not null && TextUnits.Count(layered) >= ChatConstants.PdfTextLayerMinChars)
            return layered;
        // OCR covers at most PdfOcrMaxPages pages and is used only if it reaches PdfOcrMinChars.
        var ocred = await _pdf.OcrAsync(pdf, ChatConstants.PdfOcrMaxPages).ConfigureAwait(false);
        if (TextUnits.Count(ocred) >= ChatConstants.PdfOcrMinChars)
            return ocred;
        // When both fall short, a non-null text layer is still returned rather than failing. Only
        // a null layer plus short OCR throws, which ImportResumeAsync reports as a parse failure.
        if (layered is not null)
            return layered;
        throw new InvalidDataException("PDF 无法提取文字");
    }

    private void SetPreference(ref string field, string value, string key)
    {
        field = value;
        _preferences.SetString(key, value);
        Raise(nameof(State));
    }

    private void SetResumeFileName(string value)
    {
        _resumeFileName = value;
        _preferences.SetString(ChatConstants.PrefKeyResumeFileName, value);
        Raise(nameof(State));
    }

    private void SetHasResume(bool value)
    {
        // Only this setter skips unchanged values, so repeated clears raise no extra
        // notifications.
        if (_hasResume == value) return;
        _hasResume = value;
        Raise(nameof(State));
    }

    private void SetIsImporting(bool value)
    {
        _isImportingResume = value;
        Raise(nameof(State));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Logs the elapsed time with logMsg when given, otherwise with the user message, and returns
    /// the user message; each return after a file is picked goes through here once.
    /// </summary>
    private string Done(string msg, string? logMsg, Stopwatch sw)
    {
        _log.Write($"[Resume] 结束（{sw.ElapsedMilliseconds} ms）：{logMsg ?? msg}");
        return msg;
    }
}
