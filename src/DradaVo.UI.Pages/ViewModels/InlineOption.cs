/*
 * Radio-style choice items that hold no selection state of their own. Each item compares its Value
 * with a shared readCurrent delegate, and a click calls the shared onSelected delegate. Items
 * never update themselves. After the underlying value changes, the owner calls the group's
 * Refresh, and every item raises IsSelected so bindings re-read it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DradaVo.UI.Pages.ViewModels;

/// <summary>
/// 内联单选方案（样式见 ThemeKeys.InlineOption）的一个项。<br/>
/// 「项 == 当前值」靠 EqualityComparer&lt;T&gt;.Default.Equals(readCurrent(), Value) 判；被选中时调用 onSelected(Value)。
/// </summary>
public sealed class InlineOption<T> : INotifyPropertyChanged
{
    private readonly Func<T> _readCurrent;
    private readonly Action<T> _onSelected;

    /// <summary>
    /// The constructor is internal, so items are created by InlineOptionGroup or other code in this
    /// assembly.
    /// </summary>
    internal InlineOption(string groupName, string label, T value, Func<T> readCurrent, Action<T> onSelected)
    {
        GroupName = groupName;
        Label = label;
        Value = value;
        _readCurrent = readCurrent;
        _onSelected = onSelected;
    }

    public string GroupName { get; }
    public string Label { get; }
    public T Value { get; }

    public bool IsSelected
    {
        // Evaluated on every read, so it always reflects the current value and never a cached one.
        get => EqualityComparer<T>.Default.Equals(_readCurrent(), Value);
        set
        {
            if (!value) return; // 单选：只响应「被选中」的翻转；不允许取消自己
            // Clicking the item that is already selected does not call onSelected again.
            if (IsSelected) return; // 已选中的不再提请
            // Nothing is raised here. The new selection appears only once the owner calls Refresh.
            _onSelected(Value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>外部状态变了就调（IsSelected 通知）</summary>
    internal void Refresh([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
}

/// <summary>「内联单选方案」的组——见 InlineOption&lt;T&gt;。</summary>
public sealed class InlineOptionGroup<T>
{
    public InlineOptionGroup(string groupName, IEnumerable<(string Label, T Value)> items,
                             Func<T> readCurrent, Action<T> onSelected)
    {
        // The items are materialized once, and all of them share the same readCurrent and
        // onSelected delegates.
        Items = items.Select(i => new InlineOption<T>(groupName, i.Label, i.Value, readCurrent, onSelected)).ToList();
    }

    public IReadOnlyList<InlineOption<T>> Items { get; }

    /// <summary>
    /// Call this after the selected value changes, so the old and new items both raise IsSelected.
    /// </summary>
    public void Refresh()
    {
        foreach (var o in Items) o.Refresh();
    }
}
