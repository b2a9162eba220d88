using System.Threading;
using System.Windows.Input;
using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages.ViewModels;

public sealed class LangSwitchViewModel : PageViewModel
{
    private static int _groupSeq;

    public LangSwitchViewModel(
        ILanguagePreferences lang,
        IUiLanguageObservable? uiLangEvents = null)
        : base(lang, uiLangEvents)
    {
        SelectZhCommand = new RelayCommand(() => Select(AppLang.Zh));
        SelectEnCommand = new RelayCommand(() => Select(AppLang.En));

        var group = "GiLang" + Interlocked.Increment(ref _groupSeq).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Options = new InlineOptionGroup<AppLang>(
            group,
            new[]
            {
                (Tx.LangSwitchZh, AppLang.Zh),
                (Tx.LangSwitchEn, AppLang.En),
            },
            () => Lang.UiLanguage,
            Select);
    }

    public ICommand SelectZhCommand { get; }

    public ICommand SelectEnCommand { get; }

    public InlineOptionGroup<AppLang> Options { get; }

    public bool IsZhActive => Lang.UiLanguage == AppLang.Zh;

    public bool IsEnActive => Lang.UiLanguage == AppLang.En;

    private void Select(AppLang target)
    {
        if (Lang.UiLanguage == target)
        {
            return;
        }

        Lang.UiLanguage = target;
    }

    protected override void OnLanguageChanged()
    {
        Raise(nameof(IsZhActive));
        Raise(nameof(IsEnActive));
        Options.Refresh();
    }
}
