/*
 * Keeps the current interview's turns, a newest-first local history and the active code board, and
 * renders them into a tiered context block for the AI. RecordTurn works out the largest code
 * fence, a flattened short answer and a code signature from each answer. It appends the turn to
 * the session list, which is trimmed from the front, and prepends a shortened copy to history,
 * which is trimmed from the back. An answer containing code also replaces the code board.
 * ContextBlockForAI shows recent turns in full, earlier ones as summaries and the earliest as
 * one-line conclusions, and every change is announced through PropertyChanged.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.Chat;

/// <summary>本场面试 + 最近本机历史。</summary>
public sealed class InterviewSessionStore : IInterviewSessionStore, INotifyPropertyChanged
{
    private readonly IClock _clock;
    private readonly IPreferences? _preferences;

    public event PropertyChangedEventHandler? PropertyChanged;

    private const string LegacyHistoryKey = "com.dradavo.app.localQAHistory.v1";

    private readonly List<Turn> _turns = [];
    private readonly List<Turn> _localHistory = [];
    private string _activeCodeBoard = "";

    public InterviewSessionStore(IClock clock, IPreferences? preferences = null)
    {
        _clock = clock;
        _preferences = preferences;
        // Removes the old persisted history key on construction; this class keeps history only in
        // memory.
        _preferences?.Remove(LegacyHistoryKey);
    }

    public IReadOnlyList<Turn> Turns => _turns;
    public IReadOnlyList<Turn> LocalHistory => _localHistory;
    public string ActiveCodeBoard => _activeCodeBoard;

    public string ContextBlockForAI(bool includeActiveCode = true)
    {
        var parts = new List<string>();
        if (includeActiveCode)
        {
            var active = _activeCodeBoard.Trim();
            if (active.Length > 0)
                parts.Add(
                    "CURRENT PROBLEM CODE / 当前题目相关代码（后续追问必须对照此代码，不要另起炉灶）:\n```\n" + active + "\n```");
        }
        // Splits turns into tiers counted from the end. Example: with 10 turns, FullTurns 3 and
        // SummaryTurns 4, positions 8–10 are recent, 4–7 are summaries and 1–3 become one-liners;
        // with fewer turns the older tiers are empty.
        var total = _turns.Count;
        var recentTake = Math.Min(ChatConstants.FullTurns, total);
        var recent = _turns.Skip(total - recentTake).ToList();
        var old = _turns.Take(total - recentTake).ToList();
        var medTake = Math.Min(ChatConstants.SummaryTurns, old.Count);
        var med = old.Skip(old.Count - medTake).ToList();
        var olderOmitted = old.Take(old.Count - medTake).ToList();
        // Tiers are written oldest first, and an empty tier adds no header.
        if (olderOmitted.Count > 0)
        {
            var lines = new List<string>
            {
                "EARLIEST (最早的题；仅题号+题目+结论，细节未保留。" + Prompts.NoFabricate + "):",
            };
            foreach (var t in olderOmitted)
                lines.Add($"[Turn {t.Index}] {TextUnits.Prefix(t.Question, ChatConstants.EarliestQuestionLimit)} → {TextUnits.Prefix(t.ShortAnswer, ChatConstants.EarliestShortAnswerLimit)}");
            parts.Add(string.Join("\n", lines));
        }
        if (med.Count > 0)
        {
            var lines = new List<string> { "EARLIER (要点摘要。" + Prompts.NoFabricate + "):" };
            foreach (var t in med)
            {
                var line = $"[Turn {t.Index}] Q: {TextUnits.Prefix(t.Question, ChatConstants.EarlierQuestionLimit)} | A: {TextUnits.Prefix(t.ShortAnswer, ChatConstants.EarlierShortAnswerLimit)}";
                // A summary line gets the code signature only when one was found.
                if (t.CodeSignature.Length > 0)
                    line += " | code: " + t.CodeSignature;
                lines.Add(line);
            }
            parts.Add(string.Join("\n", lines));
        }
        if (recent.Count > 0)
        {
            // Recent turns keep the full question, but the answer is cut to RecentAnswerLimit.
            parts.Add("RECENT (answer excerpt; [Turn N] 是本场面试的绝对题号，追问按题号定位):");
            foreach (var t in recent)
                parts.Add(
                    $"[Turn {t.Index}]\nQ: {t.Question}\n" +
                    $"A: {TextUnits.Prefix(t.Answer, ChatConstants.RecentAnswerLimit)}");
        }
        return string.Join("\n\n", parts);
    }

    public void RecordTurn(int index, string question, string answer)
    {
        var code = ExtractPrimaryCodeCore(answer);
        var shortAnswer = ExtractShortAnswerCore(answer);
        var signature = ExtractCodeSignatureCore(code);
        // The index comes from the caller and is not checked for order or duplicates; the id is a
        // fresh Guid.
        var turn = new Turn(Guid.NewGuid(), index, question, answer, code, shortAnswer, signature, _clock.UtcNow);
        _turns.Add(turn);
        // The session keeps at most MaxSessionTurns, dropping the oldest from the front.
        if (_turns.Count > ChatConstants.MaxSessionTurns) _turns.RemoveRange(0, _turns.Count - ChatConstants.MaxSessionTurns);
        // An answer without a fenced block leaves the previous code board in place, so follow-ups
        // still see the last code.
        if (code.Length > 0)
        {
            _activeCodeBoard = code;
            Raise(nameof(ActiveCodeBoard));
        }

        var local = new Turn(
            Guid.NewGuid(),
            index,
            TextUnits.Prefix(question, ChatConstants.HistoryQuestionLimit),
            answer,
            TextUnits.Prefix(code, ChatConstants.HistoryCodeLimit),
            shortAnswer,
            signature,
            turn.CreatedAt);
        // History is newest first, so overflow is cut from the tail.
        _localHistory.Insert(0, local);
        if (_localHistory.Count > ChatConstants.MaxLocalHistory) _localHistory.RemoveRange(ChatConstants.MaxLocalHistory, _localHistory.Count - ChatConstants.MaxLocalHistory);
        Raise(nameof(Turns));
        Raise(nameof(LocalHistory));
    }

    public void BeginNewProblemRound(bool clearCode)
    {
        // With clearCode false this does nothing, not even a notification.
        if (clearCode)
        {
            _activeCodeBoard = "";
            Raise(nameof(ActiveCodeBoard));
        }
    }

    public void ClearSession(bool keepHistory = true)
    {
        // Turns and the code board are always cleared, and all three notifications fire even when
        // history is kept.
        _turns.Clear();
        _activeCodeBoard = "";
        if (!keepHistory) _localHistory.Clear();
        Raise(nameof(Turns));
        Raise(nameof(ActiveCodeBoard));
        Raise(nameof(LocalHistory));
    }

    public string ExtractPrimaryCode(string text) => ExtractPrimaryCodeCore(text);

    internal static string ExtractPrimaryCodeCore(string text)
    {
        var best = "";
        var bestCount = 0;
        // Keeps the longest fenced body by TextUnits.Count; on a tie the earlier block wins, and
        // no fence gives an empty string.
        foreach (Match match in FenceRegex.Matches(text))
        {
            if (match.Groups.Count < 2) continue;
            var body = match.Groups[1].Value.Trim();
            var count = TextUnits.Count(body);
            if (count > bestCount)
            {
                best = body;
                bestCount = count;
            }
        }
        return best;
    }

    public string ExtractShortAnswer(string answer) => ExtractShortAnswerCore(answer);

    internal static string ExtractShortAnswerCore(string answer)
    {
        // Only the prose before the first triple backtick is kept; line breaks become spaces and
        // runs of spaces collapse to one.
        var fenceStart = answer.IndexOf("```", StringComparison.Ordinal);
        var core = (fenceStart >= 0 ? answer[..fenceStart] : answer).Trim().Replace("\r", " ").Replace("\n", " ");
        var squashed = string.Join(" ", core.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        return TextUnits.Prefix(squashed, ChatConstants.ShortAnswerLimit);
    }

    public string ExtractCodeSignature(string code) => ExtractCodeSignatureCore(code);

    internal static string ExtractCodeSignatureCore(string code)
    {
        if (code.Length == 0) return "";
        // Takes the first line whose leading word is one of the listed keywords; that whole line,
        // trimmed and shortened, is the signature.
        var match = SignatureRegex.Match(code);
        if (!match.Success || match.Groups.Count < 2) return "";
        return TextUnits.Prefix(match.Groups[1].Value.Trim(), ChatConstants.CodeSignatureLimit);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The opening fence allows an optional language tag and must be followed by \n; lazy matching
    /// stops the body at the nearest closing fence.
    /// </summary>
    private static readonly Regex FenceRegex =
        new("```[a-zA-Z0-9_+-]*\\n([\\s\\S]*?)```", RegexOptions.Compiled);

    private static readonly Regex SignatureRegex =
        new(@"^\s*((?:def|func|class|public|private|static|int|void|bool|string|var|let|fn)\b.*)$",
            RegexOptions.Multiline | RegexOptions.Compiled);
}
