/*
 * Shows a small, non-activating, always-on-top prompt with a message, a leading icon and two
 * buttons in the bottom-right corner of the work area, and reports the user's choice through
 * callbacks. The constructor uses Win32 and DWM calls to turn the window into a borderless popup
 * tool window, then hides it. ShowPrompt (or ShowApproval) queues setup on the dispatcher, stores
 * the callbacks, positions and shows the window, and starts a 30-second timer. Accept, Dismiss and
 * Timeout share the _handled flag, so at most one callback fires per prompt. Each queues a hide
 * that the generation counter skips if a newer prompt has started meanwhile.
 */
using System;
using System.Runtime.InteropServices;
using SelriLio.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Serilog;
using WinRT.Interop;

namespace SelriLio.Views
{
    public sealed partial class CorrectionToastWindow : Window
    {
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_POPUP = unchecked((int)0x80000000L);
        private const int WS_CAPTION = 0x00C00000;
        private const int WS_THICKFRAME = 0x00040000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_LAYERED = 0x00080000;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_FRAMECHANGED = 0x0020;

        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWCP_DONOTROUND = 1;
        private const int DWMWA_COLOR_NONE = -2;

        /// <summary>
        /// Default toast size; ShowApproval uses this width, while ShowPrompt defaults to
        /// WideWinWidth.
        /// </summary>
        private const int WinWidth = 400;
        private const int WinHeight = 50;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private readonly IntPtr _hwnd;
        private Action? _onAccept;
        private Action? _onDismiss;
        private Action? _onTimeout;
        private DispatcherQueueTimer? _autoDismissTimer;

        private const int WideWinWidth = 560;
        /// <summary>
        /// Width the window was last resized to; PositionWindow uses it to right-align the toast,
        /// so it must match the actual window width.
        /// </summary>
        private int _currentWidth = WinWidth;
        private const int BottomMargin = 80;
        private const int RightMargin = 20;
        private static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(30);

        private const string CorrectionGlyph = "\uE82F";
        private const string CorrectionGlyphColor = "#4CAF50";
        private const string AcceptGlyph = "\u2713";                     // ✓
        private const string DismissGlyph = "\u2717";                    // ✗

        /// <summary>
        /// Mirrors the native MARGINS layout passed to DwmExtendFrameIntoClientArea, so the field
        /// order must stay left, right, top, bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int Left;
            public int Right;
            public int Top;
            public int Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int dwAttribute,
            ref int pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        private static extern int DwmExtendFrameIntoClientArea(
            IntPtr hwnd, ref MARGINS pMarInset);

        [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
        private static extern bool SetLayeredWindowAttributes(
            IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>
        /// Starts true so Accept, Dismiss and Timeout do nothing before the first prompt, and the
        /// first ShowPrompt has nothing to time out.
        /// </summary>
        private bool _handled = true;
        /// <summary>
        /// Lets a queued hide tell whether the prompt it was queued for is still the current one.
        /// </summary>
        private readonly ToastGeneration _generation = new();

        public CorrectionToastWindow()
        {
            InitializeComponent();
            _hwnd = WindowNative.GetWindowHandle(this);

            ExtendsContentIntoTitleBar = true;

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
                presenter.SetBorderAndTitleBar(false, false);
                presenter.IsResizable = false;
                presenter.IsMinimizable = false;
                presenter.IsMaximizable = false;
            }

            AppWindow.Resize(new Windows.Graphics.SizeInt32(WinWidth, WinHeight));

            // Drops the caption and sizing frame and adds the popup style, so no title bar or
            // resize border is drawn.
            int style = GetWindowLong(_hwnd, GWL_STYLE);
            style &= ~(WS_CAPTION | WS_THICKFRAME);
            style |= WS_POPUP;
            SetWindowLong(_hwnd, GWL_STYLE, style);

            // Tool-window keeps the toast out of the taskbar and Alt+Tab, and no-activate keeps
            // clicks on it from taking focus away from the foreground window.
            int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
            exStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED;
            SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle);

            // SWP_FRAMECHANGED makes Windows apply the style changes made above, while position
            // and size stay as they are.
            SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                         SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE |
                         SWP_SHOWWINDOW | SWP_FRAMECHANGED);

            // Square corners and no DWM border color keep the window edge flush with its content.
            int cornerPreference = DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE,
                                  ref cornerPreference, sizeof(int));

            int noBorderColor = DWMWA_COLOR_NONE;
            DwmSetWindowAttribute(_hwnd, DWMWA_BORDER_COLOR,
                                  ref noBorderColor, sizeof(int));

            // Margins of -1 extend the DWM frame over the whole client area.
            var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(_hwnd, ref margins);

            AppWindow.Hide();
        }

        /// <summary>
        /// Show the correction-approval prompt (suggestions-only mode). The
        /// user can either click the green ✓ to apply or the red ✗ to dismiss
        /// without applying. <paramref name="onAccept"/> and
        /// <paramref name="onDismiss"/> are the two callbacks fired
        /// respectively — they may be identical if the caller doesn't care
        /// about the distinction.
        /// Replaces any in-flight toast.
        /// </summary>
        public void ShowApproval(string message, Action onAccept, Action onDismiss)
        {
            // The timeout action reuses onDismiss, and the narrower default width is passed
            // instead of ShowPrompt's wide default.
            ShowPrompt(message, AcceptGlyph, DismissGlyph, CorrectionGlyph,
                       CorrectionGlyphColor, onAccept, onDismiss, onDismiss, WinWidth);
        }

        /// <summary>
        /// Two-button prompt with configurable wording, glyph, and width — used
        /// by the generic "recording appears quiet" toast.
        ///
        /// <para><paramref name="onAccept"/> and <paramref name="onDismiss"/> get
        /// the two buttons' normal actions. <paramref name="onTimeout"/> (used for
        /// auto-dismiss and any other silent dismissal) defaults to
        /// <paramref name="onDismiss"/>.</para>
        /// </summary>
        public void ShowPrompt(string message, string acceptLabel,
                               string dismissLabel, string glyph,
                               string glyphColorHex,
                               Action onAccept, Action onDismiss,
                               Action? onTimeout = null,
                               int widthDips = WideWinWidth)
        {
            // All setup runs on the window's dispatcher queue, so callers do not have to be on the
            // UI thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                // A new prompt arriving while one is on screen means the user
                // ignored the old one. Time the old one out and show the new
                // prompt in its place.
                if (!_handled)
                {
                    Timeout();
                }

                // Any pending asynchronous hide for a previous prompt must not
                // race with this one: invalidate it before configuring.
                _generation.Next();

                // Example: Timeout above queued a hide that captured generation N; Next moved it
                // to N+1, so when that hide runs, IsCurrent(N) is false and this prompt stays
                // visible.
                _handled = false;
                _onAccept = onAccept;
                _onDismiss = onDismiss;
                // Silent dismissals fall back to the dismiss action when no timeout action is
                // given.
                _onTimeout = onTimeout ?? onDismiss;
                MessageText.Text = message;
                AcceptButton.Content = acceptLabel;
                DismissButton.Content = dismissLabel;
                LeadingIcon.Glyph = glyph;
                // An unparsable color keeps the icon's current brush.
                LeadingIcon.Foreground = BrushFromHex(glyphColorHex, LeadingIcon.Foreground);

                // Resizes only when the width changes; _currentWidth must be updated before
                // PositionWindow, which reads it.
                if (widthDips != _currentWidth)
                {
                    _currentWidth = widthDips;
                    AppWindow.Resize(new Windows.Graphics.SizeInt32(widthDips, WinHeight));
                }

                PositionWindow();
                AppWindow.Show(activateWindow: false);
                // Re-asserts the topmost z-order after showing, still without activating the
                // window.
                SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                             SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                // Restarting the timer gives each new prompt the full 30 seconds.
                StartAutoDismissTimer();
            });
        }

        private static Microsoft.UI.Xaml.Media.Brush BrushFromHex(string hex,
            Microsoft.UI.Xaml.Media.Brush fallback)
        {
            // Non-hex characters make Convert throw, and a null string throws on TrimStart; the
            // catch returns the fallback in both cases.
            try
            {
                // Accepts RRGGBB or AARRGGBB with an optional '#'; for example "#112233" becomes
                // "FF112233", giving alpha 0xFF, red 0x11, green 0x22 and blue 0x33. Other lengths
                // return the fallback.
                string h = hex.TrimStart('#');
                if (h.Length == 6) h = "FF" + h;
                if (h.Length != 8) return fallback;
                uint argb = Convert.ToUInt32(h, 16);
                return new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(
                        (byte)(argb >> 24), (byte)(argb >> 16),
                        (byte)(argb >> 8), (byte)argb));
            }
            catch { return fallback; }
        }

        private void OnAcceptClicked(object sender, RoutedEventArgs e) => Accept();
        private void OnDismissClicked(object sender, RoutedEventArgs e) => Dismiss();

        /// <summary>
        /// Runs once per prompt: the _handled check turns repeat clicks, a later Dismiss or the
        /// timer tick into no-ops. The callback is read before the hide is queued, and an exception
        /// it throws is logged instead of reaching the click handler.
        /// </summary>
        public void Accept()
        {
            if (_handled) return;
            _handled = true;
            var accept = _onAccept;
            HideToast();
            try { accept?.Invoke(); }
            catch (Exception ex) { Log.Warning(ex, "CorrectionToast accept callback threw"); }
        }

        /// <summary>
        /// Same once-only pattern as Accept, but fires the dismiss callback.
        /// </summary>
        public void Dismiss()
        {
            if (_handled) return;
            _handled = true;
            var dismiss = _onDismiss;
            HideToast();
            try { dismiss?.Invoke(); }
            catch (Exception ex) { Log.Warning(ex, "CorrectionToast dismiss callback threw"); }
        }

        /// <summary>
        /// Called by the auto-dismiss timer or by a new prompt replacing an unanswered one, and
        /// guarded by the same once-only flag.
        /// </summary>
        private void Timeout()
        {
            if (_handled) return;
            _handled = true;
            var onTimeout = _onTimeout;
            HideToast();
            try { onTimeout?.Invoke(); }
            catch (Exception ex) { Log.Warning(ex, "CorrectionToast timeout callback threw"); }
        }

        /// <summary>
        /// Places the toast at the bottom-right of the work area of the display holding the window,
        /// or of the primary display as a fallback. Example: a 1920x1040 work area at 0,0 with
        /// width 400 gives x = 1920 - 400 - 20 = 1500 and y = 1040 - 50 - 80 = 910.
        /// </summary>
        private void PositionWindow()
        {
            var displayArea = DisplayArea.GetFromWindowId(
                AppWindow.Id, DisplayAreaFallback.Primary);
            int x = displayArea.WorkArea.X + displayArea.WorkArea.Width - _currentWidth - RightMargin;
            int y = displayArea.WorkArea.Y + displayArea.WorkArea.Height - WinHeight - BottomMargin;

            SetWindowPos(_hwnd, HWND_TOPMOST, x, y, 0, 0,
                         SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Stops the old timer first; otherwise a stale tick would call Timeout and close the new,
        /// unanswered prompt.
        /// </summary>
        private void StartAutoDismissTimer()
        {
            StopAutoDismissTimer();

            _autoDismissTimer = DispatcherQueue.CreateTimer();
            _autoDismissTimer.Interval = AutoDismissDelay;
            _autoDismissTimer.IsRepeating = false;
            // If the prompt has already been answered, Timeout returns at once.
            _autoDismissTimer.Tick += (_, _) => Timeout();
            _autoDismissTimer.Start();
        }

        private void StopAutoDismissTimer()
        {
            _autoDismissTimer?.Stop();
            _autoDismissTimer = null;
        }

        /// <summary>
        /// Hides asynchronously on the dispatcher and records the generation first. If ShowPrompt
        /// has moved the generation on by the time this runs, both the timer stop and the hide are
        /// skipped, because the window and timer now belong to the newer prompt.
        /// </summary>
        private void HideToast()
        {
            int generation = _generation.Current;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!_generation.IsCurrent(generation)) return;

                StopAutoDismissTimer();
                AppWindow.Hide();
            });
        }
    }
}
