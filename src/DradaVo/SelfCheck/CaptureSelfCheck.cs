using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DradaVo.Core.Contracts;
using DradaVo.Platform.Capture;

namespace DradaVo.SelfCheck
{
    /// <summary>
    /// IStealthVerifier：抓帧自检。先抓一帧背景，再在屏幕中央画一块本轮标记图案的窗口（与面板一样经 IStealthBinder 密封），
    /// 等合成之后再抓一帧，交给 FrameVerdict 判：看得见标记 = 泄露，纯色块 = 黑框，背后的东西 = 已隐身，其余 = 未知。
    /// </summary>
    public sealed class CaptureSelfCheck : IStealthVerifier
    {
        private const int Width = 480;
        private const int Height = 240;
        private static readonly TimeSpan ComposeDelay = TimeSpan.FromMilliseconds(400);

        private readonly IStealthBinder _binder;

        public CaptureSelfCheck(IStealthBinder binder)
        {
            _binder = binder;
        }

        public async Task<StealthVerdict> VerifyAsync()
        {
            var pattern = MarkerPattern.Create(4, 8, Random.Shared.Next());
            var background = Frame("background");
            var screen = background?.ScreenBounds ?? new PixelRect(0, 0, Width * 2, Height * 2);
            var rect = new PixelRect(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2, Width, Height);

            var marker = new MarkerWindow(pattern, rect);
            marker.SourceInitialized += (_, _) => _binder.Bind(() => new WindowInteropHelper(marker).Handle, "SelfCheck").Seal();
            marker.Show();
            await Task.Delay(ComposeDelay);
            var frame = Frame("screen");
            marker.Close();

            var analysis = FrameVerdict.Judge(frame, rect, pattern, background, new JudgeOptions(), "marker");
            CaptureLog.Line("[SelfCheck] " + pattern.Describe() + Environment.NewLine + analysis.ToLogBlock());
            return ToStealth(analysis.Verdict);
        }

        public static StealthVerdict ToStealth(Verdict verdict) => verdict switch
        {
            Verdict.Excluded => StealthVerdict.Hidden,
            Verdict.BlackBox => StealthVerdict.BlackBoxed,
            Verdict.Visible => StealthVerdict.Leaked,
            _ => StealthVerdict.Unknown,
        };

        private static FrameBuffer? Frame(string source)
            => ScreenCapture.CaptureBgra() is { } shot ? new FrameBuffer(shot.Width, shot.Height, shot.Width * 4, shot.Bgra, 0, 0, source) : null;

        /// <summary>标记图案窗口：按设备像素摆在 rect 上，不抢焦点。</summary>
        private sealed class MarkerWindow : Window
        {
            private const uint SWP_NOACTIVATE = 0x0010;
            private static readonly nint HWND_TOPMOST = new(-1);

            public MarkerWindow(MarkerPattern pattern, PixelRect rect)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                var grid = new UniformGrid { Rows = pattern.Rows, Columns = pattern.Cols };
                for (var r = 0; r < pattern.Rows; r++)
                {
                    for (var c = 0; c < pattern.Cols; c++)
                    {
                        var color = pattern.ColorAt(r, c);
                        grid.Children.Add(new Rectangle { Fill = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B)) });
                    }
                }
                Content = grid;
                SourceInitialized += (_, _) =>
                    SetWindowPos(new WindowInteropHelper(this).Handle, HWND_TOPMOST, rect.Left, rect.Top, rect.Width, rect.Height, SWP_NOACTIVATE);
            }

            [DllImport("user32.dll")]
            private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
        }
    }
}
