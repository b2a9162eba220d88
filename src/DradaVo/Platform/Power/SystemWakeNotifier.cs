using System;
using DradaVo.Core.Contracts;
using Microsoft.Win32;

namespace DradaVo.Platform.Power
{
    /// <summary>
    /// ISystemWakeNotifier：系统从睡眠恢复（PowerModes.Resume）时发 OnWake。
    /// </summary>
    public sealed class SystemWakeNotifier : ISystemWakeNotifier, IDisposable
    {
        public SystemWakeNotifier()
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        public event Action? OnWake;

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) OnWake?.Invoke();
        }

        public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }
}
