/*
 * View model for the history drawer, which reads the interview session's LocalHistory without
 * changing it. Rows turns each turn into a numbered row. IsEmpty and HasRows expose the count.
 * When the session reports a history change, all three properties are re-raised. The session
 * subscription made in the constructor is removed in Dispose.
 */
using System.ComponentModel;
using System.Windows.Input;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>
/// 历史抽屉的一行。<c>Ordinal</c> 是该轮在本会话历史中的 1 起序号，左补 0 成两位（"07"）。
/// </summary>
public sealed record HistoryRow(string Ordinal, string Question, string Answer);

/// <summary>历史抽屉的 VM —— 只读取会话。</summary>
public sealed class HistoryViewModel : PageViewModel
{
    private readonly IInterviewSessionStore _session;
    private readonly IUiCommands _commands;

    public HistoryViewModel(ILanguagePreferences lang,
                            IInterviewSessionStore session,
                            IUiCommands commands,
                            IUiLanguageObservable? uiLangEvents = null)
        : base(lang, uiLangEvents)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));

        // Closing only asks the UI commands to dismiss the History panel.
        CloseCommand = new RelayCommand(() => _commands.DismissPanel(PanelRole.History));
        // This handler keeps the view model reachable from the session until Dispose removes it.
        _session.PropertyChanged += OnSessionChanged;
    }

    public ICommand CloseCommand { get; }

    /// <summary>
    /// A new list is built on every read. Indexes 0 and 6 give "01" and "07", and the format pads
    /// only to two digits, so index 99 gives "100".
    /// </summary>
    public IReadOnlyList<HistoryRow> Rows =>
        _session.LocalHistory
            .Select((t, i) => new HistoryRow(
                // 序号 = 1 起的两位序号
                (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                "Q: " + t.Question,
                t.Answer))
            .ToList();

    public bool IsEmpty => _session.LocalHistory.Count == 0;
    public bool HasRows => _session.LocalHistory.Count > 0;

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name conventionally means "everything changed", so it is
        // treated like a LocalHistory change.
        if (e.PropertyName is null or "" or nameof(IInterviewSessionStore.LocalHistory)) { Raise(nameof(Rows)); Raise(nameof(IsEmpty)); Raise(nameof(HasRows)); }
    }

    public override void Dispose()
    {
        _session.PropertyChanged -= OnSessionChanged;
        base.Dispose();
    }
}
