/*
 * Shows a small always-on-top, borderless pill window near the bottom of a display that mirrors
 * the shared AppState: hidden when idle, an animated waveform, pulsing dot and foreground-app icon
 * while recording, and a dots-and-seconds label while transcribing. Win32 and DWM calls in the
 * constructor turn the WinUI window into a non-activating, taskbar-less popup clipped to a rounded
 * region. Initialize must be called afterwards: it positions the window, starts a 30 fps
 * DispatcherQueue timer that drives every animation, and subscribes to AppState changes, which
 * UpdateStateUI turns into visibility and layout switches. Cleanup stops the timer and
 * unsubscribes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.State;
using Windows.Graphics;
using Windows.UI;

namespace SelriLio.Views;

public sealed partial class MiniRecorderWindow : Window
{
    const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    const int WS_POPUP = unchecked((int)0x80000000), WS_CAPTION = 0x00C00000,
              WS_THICKFRAME = 0x00040000;
    const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000,
              WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020;
    const uint LWA_COLORKEY = 0x00000001;
    const uint SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
    const uint SWP_FRAMECHANGED = 0x0020;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
    const int DWMWCP_DONOTROUND = 1, DWMWCP_ROUND = 2, DWMWA_COLOR_NONE = unchecked((int)0xFFFFFFFE);
    static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    /// <summary>
    /// Native handle of this window, read once in the constructor and used by every Win32 call
    /// below.
    /// </summary>
    IntPtr _hwnd;
    AppState? _appState;
    SettingsService? _settings;
    /// <summary>
    /// 30 fps timer created in Initialize; null before Initialize and after Cleanup.
    /// </summary>
    DispatcherQueueTimer? _uiTimer;

    const int BarCount = 18;
    /// <summary>
    /// BarMaxH is 14 - 2.1 = 11.9, which equals the tallest recording bar AnimateWaveform can
    /// produce (3 + 8.9).
    /// </summary>
    const double BarWidth = 3.0, BarSpacing = 2.0, BarMinH = 3, CanvasH = 14, BarMaxH = CanvasH - 2.1;
    /// <summary>
    /// Filled by InitBarsFromCanvas; entries are only valid once _barsInitialized is true.
    /// </summary>
    readonly Rectangle[] _bars = new Rectangle[BarCount];
    readonly Random _shimmerRng = new();
    /// <summary>
    /// Animation clock in seconds, advanced by 1/30 per waveform frame and fed into the sine
    /// phases.
    /// </summary>
    double _waveTime;
    bool _barsInitialized;
    double _canvasW;
    string? _lastIconExePath;
    int _dotsFrame;
    DateTime _transcribeStartTime;
    /// <summary>
    /// -1 means no tier applied yet, so the first UpdateRecTimer call always sets a background.
    /// </summary>
    int _pillTier = -1;
    private static readonly SolidColorBrush PillBrushNormal = new(Windows.UI.Color.FromArgb(255, 28, 28, 28));
    private static readonly SolidColorBrush PillBrushWarm   = new(Windows.UI.Color.FromArgb(255, 60, 40, 10));
    private static readonly SolidColorBrush PillBrushHot    = new(Windows.UI.Color.FromArgb(255, 80, 20, 20));
    const int WinWidth = 140, WinHeight = 20, CornerRadiusDip = 10;

    bool _isDragging;
    /// <summary>
    /// Cursor position minus window top-left, in screen pixels, captured when a drag starts.
    /// </summary>
    int _dragOffsetX, _dragOffsetY;
    double _dotOpacity = 1.0;
    /// <summary>
    /// Direction of the red dot fade: -1 dims, +1 brightens; flipped at 0.25 and 1.0.
    /// </summary>
    int _dotDirection = -1;
    /// <summary>
    /// Remembers that the "Loading model" label was shown, so the transcribe timer restarts once
    /// loading ends.
    /// </summary>
    bool _wasLoadingModel;

    public MiniRecorderWindow()
    {
        this.InitializeComponent();

        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        // No system backdrop
        this.SystemBackdrop = null;

        // Lets the XAML content cover the whole window, since no title bar is drawn.
        this.ExtendsContentIntoTitleBar = true;

        // Borderless, non-resizable, always-on-top
        if (this.AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsAlwaysOnTop = true;
            op.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
            op.IsResizable = false;
            op.IsMinimizable = false;
            op.IsMaximizable = false;
        }

        // WS_POPUP without caption or sizing frame
        // WS_EX_TOOLWINDOW keeps it off the taskbar, WS_EX_NOACTIVATE prevents stealing focus
        int style = GetWindowLong(_hwnd, GWL_STYLE);
        // Clearing caption and sizing frame and adding WS_POPUP leaves a plain rectangle with no
        // non-client area.
        style &= ~(WS_CAPTION | WS_THICKFRAME);
        style |= WS_POPUP;
        SetWindowLong(_hwnd, GWL_STYLE, style);

        int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
        exStyle |= (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED);
        SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle);
        // A layered window shows nothing until its attributes are set; black (0) is the colour key.
        SetLayeredWindowAttributes(_hwnd, 0, 0, LWA_COLORKEY);

        // SWP_FRAMECHANGED makes Windows apply the style bits changed above; the size is given in
        // physical pixels.
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, WinWidth, WinHeight, SWP_NOMOVE | SWP_NOACTIVATE | SWP_FRAMECHANGED);

        // DWM: no corner rounding (the window region shapes the pill) and no 1px border (DWMWA_COLOR_NONE)
        int cornerPref = DWMWCP_DONOTROUND;
        DwmSetWindowAttribute(_hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, sizeof(int));
        int borderColor = DWMWA_COLOR_NONE;
        DwmSetWindowAttribute(_hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
        // Margins of -1 extend the DWM frame over the entire client area.
        var marInset = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(_hwnd, ref marInset);

        // Clips the window to the pill shape now that its final size is set.
        ApplyPillRegion();

        WaveformCanvas.Loaded += (_, _) => InitBarsFromCanvas();
        // Rebuilds the bars whenever the canvas gets a real width, clearing the old rectangles
        // first so they are not duplicated.
        WaveformCanvas.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width > 0)
            {
                _canvasW = e.NewSize.Width;
                _barsInitialized = false; // recompute spacing for new width
                WaveformCanvas.Children.Clear();
                InitBarsFromCanvas();
            }
        };
    }

    public void Initialize(AppState appState, SettingsService settings)
    {
        _appState = appState;
        _settings = settings;

        // Places the pill before the timer and state hook start, so the first shown frame is
        // already in position.
        PositionWindow();

        _uiTimer = DispatcherQueue.CreateTimer();
        // 1000/30 ≈ 33.3 ms; the animations below assume this rate when they step by 1/30 per
        // tick.
        _uiTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30.0);
        _uiTimer.Tick += OnTimerTick;
        _uiTimer.Start();

        _appState.PropertyChanged += OnAppStateChanged;
        // Applies the current state right away instead of waiting for the next PropertyChanged.
        UpdateStateUI();
    }

    /// <summary>
    /// Centres the pill horizontally in the work area of the display holding the window, 24 pixels
    /// above its bottom edge. Example: work area 1920×1040 at (0,0) gives x = (1920-140)/2 = 890
    /// and y = 1040-20-24 = 996.
    /// </summary>
    void PositionWindow()
    {
        var displayArea = DisplayArea.GetFromWindowId(this.AppWindow.Id, DisplayAreaFallback.Primary);
        int x = (displayArea.WorkArea.Width - WinWidth) / 2 + displayArea.WorkArea.X;
        int y = displayArea.WorkArea.Y + displayArea.WorkArea.Height - WinHeight - 24;
        SetWindowPos(_hwnd, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        ApplyPillRegion();
    }

    /// <summary>
    /// Runs each time recording starts, so the pill moves to the display under the mouse using the
    /// same centring rule as PositionWindow; a position set by dragging lasts only until the next
    /// recording.
    /// </summary>
    void PositionOnCursorDisplay()
    {
        try
        {
            if (!GetCursorPos(out var cursor)) return;

            // Fall back to the primary display if the cursor is not over any display.
            var displayArea = DisplayArea.GetFromPoint(new PointInt32(cursor.X, cursor.Y), DisplayAreaFallback.Primary);

            int x = (displayArea.WorkArea.Width - WinWidth) / 2 + displayArea.WorkArea.X;
            int y = displayArea.WorkArea.Y + displayArea.WorkArea.Height - WinHeight - 24;
            SetWindowPos(_hwnd, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
            ApplyPillRegion();
        }
        catch
        {
            PositionWindow(); // Fall back to primary display if positioning fails
        }
    }

    /// <summary>
    /// Apply a rounded-rectangle window region so the pill corners are clipped away entirely.
    /// </summary>
    void ApplyPillRegion()
    {
        // The region is built in window coordinates from the current outer size; a failed query or
        // an empty size leaves the old region in place.
        if (!GetWindowRect(_hwnd, out var rect)) return;
        int w = rect.Right - rect.Left;
        int h = rect.Bottom - rect.Top;
        if (w <= 0 || h <= 0) return;

        // GetWindowRect and SetWindowRgn use physical pixels — scale the corner size by the window DPI.
        uint dpi = GetDpiForWindow(_hwnd);
        double scale = dpi == 0 ? 1.0 : dpi / 96.0;
        // Example: at 144 dpi scale is 1.5, so the diameter is round(10 × 2 × 1.5) = 30 pixels.
        int cornerDiameter = (int)Math.Round(CornerRadiusDip * 2 * scale); // corner ellipse diameter

        IntPtr hRgn = CreateRoundRectRgn(0, 0, w + 1, h + 1, cornerDiameter, cornerDiameter);
        if (hRgn == IntPtr.Zero) return;

        if (SetWindowRgn(_hwnd, hRgn, true) == 0)
            DeleteObject(hRgn); // SetWindowRgn takes ownership on success
    }

    /// <summary>
    /// Public entry point for moving the pill back to the centre-bottom of the display it is
    /// currently on.
    /// </summary>
    public void ResetPosition() => PositionWindow();

    /// <summary>
    /// Pre-populate all bar rectangles, centered horizontally in the canvas.
    /// Bars start at idle height and are updated by level in AnimateWaveform.
    /// </summary>
    void InitBarsFromCanvas()
    {
        // Guard against building a second set of rectangles; the SizeChanged handler clears this
        // flag before rebuilding.
        if (_barsInitialized) return;

        // Canvas.ActualWidth=0 happens before layout — use tracked _canvasW from SizeChanged
        // or fall back to a fixed width
        double w = WaveformCanvas.ActualWidth > 0 ? WaveformCanvas.ActualWidth
                 : _canvasW > 0 ? _canvasW
                 : 100;

        // Fixed 5px spacing, the bar group centered in the canvas
        const double barPitch = BarWidth + BarSpacing; // 5px
        // Leading edge offset: with a 140-wide canvas the first bar starts at (140-88)/2 = 26;
        // canvases narrower than 88 start at 0 and the bars run past the right edge.
        const double totalWidth = BarCount * barPitch - BarSpacing; // 18*(3+2)-2=88px
        double x = Math.Max(0.0, (w - totalWidth) / 2);

        for (int i = 0; i < BarCount; i++)
        {
            var bar = new Rectangle
            {
                Width        = BarWidth,
                Height       = BarMinH,
                RadiusX      = BarWidth / 2,
                RadiusY      = BarWidth / 2,
                Fill         = new SolidColorBrush(Microsoft.UI.Colors.White),
                Opacity      = 0.3,
            };
            Canvas.SetLeft(bar, x);
            // Starts each bar vertically centred at its minimum height: (14-3)/2 = 5.5.
            Canvas.SetTop(bar, (CanvasH - BarMinH) / 2);
            WaveformCanvas.Children.Add(bar);
            _bars[i] = bar;
            x += barPitch;
        }

        _barsInitialized = true;
    }

    /// <summary>
    /// Single heartbeat for the window: it asks AppState to refresh its levels and checks first,
    /// then runs each animation, which returns early when its state does not apply.
    /// </summary>
    void OnTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (_appState == null) return;

        // Refreshes recorder levels before AnimateWaveform reads AudioMeterLevel in the same tick.
        _appState.PollRecorderLevels();
        _appState.CheckHotkeySafety();

        AnimateWaveform();
        AnimateDot();
        AnimateDots();
        UpdateRecTimer();
    }

    void AnimateWaveform()
    {
        if (!_barsInitialized || _appState == null) return;

        _waveTime += 1.0 / 30.0;

        // With 18 bars the centre lies between bars 8 and 9, at 8.5.
        const double center = (BarCount - 1) / 2.0;
        double level = _appState.AudioMeterLevel;
        var state = _appState.CurrentState;

        // Hide bars while transcribing
        if (state == RecordingState.Transcribing)
        {
            for (int i = 0; i < BarCount; i++)
                _bars[i].Opacity = 0;
            return;
        }

        // Only live recording drives the bars from the meter; any other state uses the slow idle
        // wave.
        if (state != RecordingState.Recording) level = 0;

        // Small shimmer at silence during recording
        if (state == RecordingState.Recording && level < 0.01)
        {
            // Gives a level between 0.01 and 0.04 so silent recording still flickers slightly; a
            // draw of exactly 0.01 falls into the idle branch below.
            level = 0.01 + _shimmerRng.NextDouble() * 0.03;
        }

        for (int i = 0; i < BarCount; i++)
        {
            var bar = _bars[i];
            // Normalised distance: 0 at the centre, 1 at both outer bars, where edgeFactor becomes
            // 0.55.
            double distFromCenter = Math.Abs(i - center) / center;
            double edgeFactor = 1 - distFromCenter * 0.45;

            double h, opacity;
            if (state == RecordingState.Recording && level > 0.01)
            {
                const double barBase = 3.0;
                double sinePhase = Math.Sin(_waveTime * 8.0 + i * 0.55) * 0.5 + 0.5;
                // Example: level 1.0 with sinePhase 1 on a near-centre bar (edgeFactor ≈ 0.97)
                // gives about 3 + 8.7 = 11.7, just under BarMaxH; the 0.65 power lifts quiet
                // levels, so 0.1 already scales to about 0.22.
                h = barBase + Math.Pow(level, 0.65) * sinePhase * edgeFactor * 8.9;
                opacity = 0.55 + level * 0.45 - distFromCenter * 0.12;
            }
            else
            {
                // Slower sine (1.8 rad/s versus 8) for a gentle breathing motion; heights stay
                // between 3 and 8.
                double phase = Math.Sin(_waveTime * 1.8 + i * 0.4) * 0.5 + 0.5;
                h = 3.0 + phase * edgeFactor * 5.0;
                opacity = 0.22 + phase * 0.22;
            }

            bar.Height = h;
            // The lower clamp keeps every bar faintly visible even at the outer edges.
            bar.Opacity = Math.Clamp(opacity, 0.08, 1.0);
            // Center bars vertically: top = (CanvasH - h) / 2
            Canvas.SetTop(bar, (CanvasH - h) / 2.0);
        }
    }

    void AnimateDot()
    {
        if (_appState?.CurrentState != RecordingState.Recording) return;

        // Each tick moves opacity by (1/30)/0.8 ≈ 0.042, so a full sweep from 1.0 to 0.25 takes
        // about 18 ticks, roughly 0.6 s.
        _dotOpacity += _dotDirection * (1.0 / 30.0) / 0.8;
        if (_dotOpacity <= 0.25) { _dotOpacity = 0.25; _dotDirection = -_dotDirection; }
        if (_dotOpacity >= 1.0)  { _dotOpacity = 1.0;  _dotDirection = -_dotDirection; }
        RecDot.Opacity = _dotOpacity;
    }

    void AnimateDots()
    {
        if (_appState?.CurrentState != RecordingState.Transcribing) return;

        // Update dots suffix every 10 frames (~333ms at 30fps)
        _dotsFrame++;
        // UpdateStateUI resets _dotsFrame to 0 on entering Transcribing, so frames 10, 20, 30, 40
        // show one, two, three, then three dots again, and the cycle repeats every 40 frames.
        if (_dotsFrame % 10 == 0)
        {
            int count = (_dotsFrame / 10) % 4;
            DotsText.Text = new string('.', count == 0 ? 3 : count);
        }

        // "Loading model" until transcription has actually begun
        if (_appState.IsLoadingModel)
        {
            TranscribeTimerText.Text = "Loading model";
            _wasLoadingModel = true;
            return;
        }

        // Transition: reset timer when model finishes loading and transcription begins
        if (_wasLoadingModel)
        {
            _wasLoadingModel = false;
            // Restarts the elapsed time at the moment loading finished, so model loading is not
            // counted as transcription time.
            _transcribeStartTime = DateTime.Now;
        }

        var elapsed = DateTime.Now - _transcribeStartTime;
        TranscribeTimerText.Text = $"Transcribing  {elapsed.TotalSeconds:F1}s";
    }

    void UpdateRecTimer()
    {
        if (_appState?.CurrentState != RecordingState.Recording || _appState.RecordingStartTime is null)
            return;

        var elapsed = DateTime.Now - _appState.RecordingStartTime.Value;
        // Example: 45 s stays tier 0 (normal), 75 s gives tier 1 (warm), 130 s gives tier 2 (hot).
        int tier = elapsed.TotalSeconds >= 120 ? 2 : elapsed.TotalSeconds >= 60 ? 1 : 0;
        // Only swaps the brush when the tier changes, not on every frame.
        if (tier == _pillTier) return;

        _pillTier = tier;
        PillBorder.Background = tier switch
        {
            1 => PillBrushWarm,
            2 => PillBrushHot,
            _ => PillBrushNormal,
        };
    }

        void LoadForegroundAppIcon()
    {
        try
        {
            // A null path means no icon is available, so the recording dot is shown in its place.
            var exePath = AppProfileManager.GetProcessIconPath(_appState?.ForegroundAppName ?? "");
            if (exePath == null)
            {
                _lastIconExePath = null;
                AppIconBorder.Visibility = Visibility.Collapsed;
                RecDot.Visibility = Visibility.Visible;
                return;
            }

            // Cache: reload only when the exe path changes
            if (exePath == _lastIconExePath && AppIcon.Source is not null)
            {
                AppIconBorder.Visibility = Visibility.Visible;
                return;
            }

            IntPtr hIcon = ExtractIcon(IntPtr.Zero, exePath, 0);
            // ExtractIcon returns zero when the file has no icon and 1 when the file is not an
            // executable, DLL or icon file; neither is a usable handle.
            if (hIcon == IntPtr.Zero || hIcon == (IntPtr)1)
            {
                AppIconBorder.Visibility = Visibility.Collapsed;
                RecDot.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                // Converts the native icon to PNG bytes in memory because BitmapImage reads an
                // encoded stream, not an HICON.
                using var icon = System.Drawing.Icon.FromHandle(hIcon);
                using var bmp = icon.ToBitmap();
                using var stream = new MemoryStream();
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var bitmapImage = new BitmapImage();
                bitmapImage.SetSource(stream.AsRandomAccessStream());
                AppIcon.Source = bitmapImage;
                AppIconBorder.Visibility = Visibility.Visible;
                _lastIconExePath = exePath;
            }
            finally
            {
                // The handle from ExtractIcon is released here whether or not the conversion
                // succeeded.
                DestroyIcon(hIcon);
            }
        }
        catch (Exception ex)
        {
            // Any failure during lookup or conversion falls back to the dot instead of throwing
            // out of the state update.
            Serilog.Log.Debug("Failed to load foreground app icon: {Message}", ex.Message);
            AppIconBorder.Visibility = Visibility.Collapsed;
            RecDot.Visibility = Visibility.Visible;
        }
    }

    void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may arrive on another thread; the work is queued onto this window's UI
        // thread before touching any element.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Other AppState properties are ignored here; levels and timers are read by the frame
            // timer instead.
            if (e.PropertyName is nameof(AppState.CurrentState) or nameof(AppState.IsLoadingModel))
                UpdateStateUI();
        });
    }

    void UpdateStateUI()
    {
        if (_appState == null) return;

        bool isActive = _appState.CurrentState != RecordingState.Idle;

        // On show: if the pill ended up on an invisible monitor (e.g. after a resolution
        // change or replug), reset to primary before displaying it.
        if (isActive && GetWindowRect(_hwnd, out var shownRect))
        {
            try
            {
                int centerX = (shownRect.Left + shownRect.Right) / 2;
                int centerY = (shownRect.Top + shownRect.Bottom) / 2;
                // With DisplayAreaFallback.None the lookup returns null when the pill's centre
                // lies on no display.
                var area = DisplayArea.GetFromPoint(new PointInt32(centerX, centerY), DisplayAreaFallback.None);
                if (area == null)
                {
                    Serilog.Log.Warning("Mini recorder pill off-screen - resetting to primary display");
                    PositionWindow();
                }
            }
            catch { }
        }

        // SW_SHOWNOACTIVATE shows the pill without taking focus from the application being
        // dictated into.
        ShowWindow(_hwnd, isActive ? SW_SHOWNOACTIVATE : SW_HIDE);

        switch (_appState.CurrentState)
        {
            case RecordingState.Idle:
                AppIconBorder.Visibility = Visibility.Collapsed;
                RecDot.Visibility = Visibility.Collapsed;
                // Resetting the tier to 0 together with the normal brush means the next recording
                // starts without a redundant brush change.
                _pillTier = 0;
                PillBorder.Background = PillBrushNormal;
                TranscribingPanel.Visibility = Visibility.Collapsed;
                WaveformCanvas.Visibility = Visibility.Visible;
                if (_barsInitialized)
                    for (int i = 0; i < BarCount; i++)
                        _bars[i].Opacity = 0.22;
                break;

            case RecordingState.Recording:
                // Position and icon are refreshed before the dot is made visible, so the pill
                // appears in place with the current app's icon.
                PositionOnCursorDisplay();
                LoadForegroundAppIcon();
                RecDot.Visibility = Visibility.Visible;
                // Restarting the pulse at full opacity makes every recording begin with a bright
                // dot.
                _dotOpacity = 1.0;
                RecDot.Opacity = 1.0;
                TranscribingPanel.Visibility = Visibility.Collapsed;
                WaveformCanvas.Visibility = Visibility.Visible;
                break;

            case RecordingState.Transcribing:
                AppIconBorder.Visibility = Visibility.Collapsed;
                RecDot.Visibility = Visibility.Collapsed;
                TranscribingPanel.Visibility = Visibility.Visible;
                WaveformCanvas.Visibility = Visibility.Collapsed;
                // Restarts the dot animation and elapsed time; this case also re-runs when
                // IsLoadingModel changes, which restarts both again.
                _dotsFrame = 0;
                _transcribeStartTime = DateTime.Now;
                if (_appState.IsLoadingModel)
                {
                    TranscribeTimerText.Text = "Loading model";
                    DotsText.Text = "...";
                }
                else
                {
                    TranscribeTimerText.Text = "0.0s";
                }
                break;

            // Busy reuses the transcribing panel and leaves its text as it was.
            case RecordingState.Busy:
                AppIconBorder.Visibility = Visibility.Collapsed;
                RecDot.Visibility = Visibility.Collapsed;
                TranscribingPanel.Visibility = Visibility.Visible;
                WaveformCanvas.Visibility = Visibility.Collapsed;
                break;
        }
    }

    // Drag-to-move on the pill
    void OnRootPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not UIElement el) return;
        if (!GetCursorPos(out var cursor)) return;
        if (!GetWindowRect(_hwnd, out var winRect)) return;
        // The offset lets the window follow the cursor without jumping its top-left corner to the
        // pointer.
        _dragOffsetX = cursor.X - winRect.Left;
        _dragOffsetY = cursor.Y - winRect.Top;
        // Dragging only begins if capture succeeds, so moves outside the pill still reach this
        // element.
        _isDragging = el.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void OnRootPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isDragging) return;
        if (!GetCursorPos(out var cursor)) return;
        // Screen-pixel move that keeps the grab point under the cursor; size and z-order flags
        // keep the pill topmost and inactive.
        SetWindowPos(_hwnd, HWND_TOPMOST,
            cursor.X - _dragOffsetX, cursor.Y - _dragOffsetY,
            0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        e.Handled = true;
    }

    void OnRootPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        if (sender is UIElement el) el.ReleasePointerCapture(e.Pointer);
        // Reapplies the rounded region once the drag ends, as the comment says, in case the move
        // changed the window's pixel size or DPI.
        ApplyPillRegion(); // reapply after user-driven move
        e.Handled = true;
    }

    public void Cleanup()
    {
        // Stopping the timer and unhooking PropertyChanged ensure no further ticks or state
        // callbacks touch this window after shutdown.
        _uiTimer?.Stop();
        _uiTimer = null;
        if (_appState != null)
            _appState.PropertyChanged -= OnAppStateChanged;
    }

    // ── P/Invoke ──────────────────────────────────────────────────────────────
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute,
        ref int pvAttribute, int cbAttribute);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS pMarInset);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetCursorPos(out POINT lpPoint);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr hObject);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr hIcon);

    struct MARGINS { public int Left, Right, Top, Bottom; }
    struct POINT { public int X, Y; }
    /// <summary>
    /// Field order matches the Win32 layouts; C# structs are sequential by default, so these
    /// marshal directly.
    /// </summary>
    struct RECT { public int Left, Top, Right, Bottom; }
}
