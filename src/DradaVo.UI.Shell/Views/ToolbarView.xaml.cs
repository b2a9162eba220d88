/*
 * Toolbar panel that mirrors a threat status into the view model's IsThreatPresent.
 * AttachThreatStatus swaps the source: it unsubscribes from any previous one, subscribes to the
 * new one and reads it at once. OnDetached drops the subscription but keeps the source, so
 * OnAttached can refresh the view model and subscribe again. _threatSubscribed keeps repeated
 * attach calls from adding the handler twice.
 */
namespace DradaVo.UI.Shell.Views;
using System;
using System.Windows.Controls;
using DradaVo.Core.Contracts;
using DradaVo.UI.Shell.Pure;

public partial class ToolbarView : UserControl, IPanelContent
{
    private readonly ToolbarViewModel _vm;
    private IThreatStatus? _threats;
    private bool _threatSubscribed;

    public ToolbarView(ToolbarViewModel vm)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        InitializeComponent();
        DataContext = _vm;
    }

    public PanelRole Role => PanelRole.Toolbar;

    public PanelSize? PreferredSize => null;

    public void AttachThreatDetector(IThreatDetector detector)
    {
        ArgumentNullException.ThrowIfNull(detector);
        // A detector that does not also implement IThreatStatus is rejected with
        // ArgumentException.
        AttachThreatStatus(detector as IThreatStatus
            ?? throw new ArgumentException("检测器必须提供 IThreatStatus。", nameof(detector)));
    }

    public void AttachThreatStatus(IThreatStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        UnsubscribeThreatStatus();
        _threats = status;
        SubscribeThreatStatus();
    }

    private void SubscribeThreatStatus()
    {
        if (_threats is null)
        {
            return;
        }

        if (!_threatSubscribed)
        {
            _threats.Changed += RefreshThreatStatus;
            _threatSubscribed = true;
        }

        RefreshThreatStatus();
    }

    private void RefreshThreatStatus()
    {
        // With no source attached, the flag is false.
        _vm.IsThreatPresent = _threats?.IsThreatPresent ?? false;
    }

    private void UnsubscribeThreatStatus()
    {
        if (!_threatSubscribed || _threats is null)
        {
            return;
        }

        _threats.Changed -= RefreshThreatStatus;
        _threatSubscribed = false;
    }

    public void OnAttached()
    {
        _vm.RefreshAll();
        SubscribeThreatStatus();
    }

    public void OnDetached()
    {
        UnsubscribeThreatStatus();
    }
}
