using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DradaVo.App.Composition;
using DradaVo.Core.Contracts;

namespace DradaVo.Platform.Window
{
    /// <summary>
    /// IStealthBinder 的真实现：每个面板窗口设 WDA_EXCLUDEFROMCAPTURE，再读回、经 AffinityCodec 解码确认。
    /// 它同时是自己的 IStealthManager。
    /// </summary>
    public sealed class WindowStealthBinder : IStealthBinder, IStealthManager
    {
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        /// <summary>
        /// 隐身轨道的装配声明：Windows 10 2004（19041）起才有 WDA_EXCLUDEFROMCAPTURE，更早的系统用兜底。
        /// </summary>
        public static 隐身接线声明 Declaration(IReadOnlyList<接缝派生项> derived) => new(
            typeof(IStealthBinder),
            typeof(WindowStealthBinder),
            typeof(NoStealthBinder),
            sp => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)
                ? new WindowStealthBinder((ILogSink)sp.GetService(typeof(ILogSink))!)
                : new NoStealthBinder(),
            o => ((IStealthBinder)o).IsReal,
            derived);

        private readonly ILogSink _log;
        private readonly List<IStealthWindow> _windows = new();

        public WindowStealthBinder(ILogSink log)
        {
            _log = log;
        }

        public bool IsReal => true;

        public IStealthManager Manager => this;

        public IReadOnlyList<IStealthWindow> Windows => _windows;

        public IStealthWindow Bind(Func<nint> handleProvider, string tag)
        {
            var window = new SealedWindow(handleProvider, tag, _log);
            _windows.Add(window);
            return window;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

        /// <summary>窗口所在显示器的显示适配器名（DISPLAY_DEVICE.DeviceString）；查不到为空串。</summary>
        private static string AdapterOf(nint hwnd)
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info)) return string.Empty;
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                if (device.DeviceName == info.szDevice) return device.DeviceString;
            }
            return string.Empty;
        }

        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom;
            public int WorkLeft, WorkTop, WorkRight, WorkBottom;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE displayDevice, uint flags);

        private sealed class SealedWindow : IStealthWindow
        {
            private readonly Func<nint> _handle;
            private readonly ILogSink _log;

            public SealedWindow(Func<nint> handle, string tag, ILogSink log)
            {
                _handle = handle;
                Tag = tag;
                _log = log;
            }

            public string Tag { get; }

            public bool IsSealed { get; private set; }

            public bool Seal()
            {
                var hwnd = _handle();
                if (hwnd == 0)
                {
                    _log.Write($"[Stealth] {Tag}: 还没有窗口句柄，无法密封");
                    return IsSealed = false;
                }

                if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
                {
                    var err = Marshal.GetLastWin32Error();
                    _log.Write($"[Stealth] {Tag}: SetWindowDisplayAffinity 失败 err={err} {AffinityCodec.DescribeLastError(err)}");
                }

                // The readback decides, not the return value of the set call.
                GetWindowDisplayAffinity(hwnd, out var raw);
                if (!AffinityCodec.TryParse(raw, out var state, out var anomaly))
                {
                    _log.Write($"[Stealth] {Tag}: {anomaly}");
                }

                IsSealed = state == AffinityState.ExcludedFromCapture;
                _log.Write($"[Stealth] {Tag}: {(IsSealed ? "已排除出截屏" : "未能排除出截屏")}");
                // Diagnostic only: an indirect display adapter is named in the log, the seal is not changed.
                var adapter = AdapterOf(hwnd);
                if (IndirectDisplayHeuristic.LooksIndirect(adapter))
                    _log.Write($"[Stealth] {Tag}: 所在显示器的适配器「{adapter}」像是间接显示 / 虚拟显示器（仅诊断，隐身是否退化以抓帧自检为准）");
                return IsSealed;
            }
        }
    }

    /// <summary>
    /// 兜底：系统没有 WDA_EXCLUDEFROMCAPTURE 时顶上。绑定照记，但从不密封。
    /// </summary>
    public sealed class NoStealthBinder : IStealthBinder, IStealthManager
    {
        private readonly List<IStealthWindow> _windows = new();

        public bool IsReal => false;

        public IStealthManager Manager => this;

        public IReadOnlyList<IStealthWindow> Windows => _windows;

        public IStealthWindow Bind(Func<nint> handleProvider, string tag)
        {
            var window = new Unsealed(tag);
            _windows.Add(window);
            return window;
        }

        private sealed class Unsealed : IStealthWindow
        {
            public Unsealed(string tag) => Tag = tag;

            public string Tag { get; }

            public bool IsSealed => false;

            public bool Seal() => false;
        }
    }
}
