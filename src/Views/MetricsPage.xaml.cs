/*
 * Shows dictation statistics, the latest transcription, a live VU meter and a seven-day stacked
 * bar chart on one page. The constructor only wires size and load events, and nothing is filled in
 * until Initialize supplies the AppState and DataStore; before that every refresh method returns
 * early. Initialize creates a roughly 30 fps timer whose ticks read recorder levels from AppState,
 * smooth them and move the needle that InitializeVuMeter builds. The needle's pivot and length are
 * stored in fields for the tick to reuse. The timer runs only while the page is loaded, and
 * Teardown stops it and removes the AppState subscription.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelriLio.Data;
using SelriLio.Models;
using SelriLio.Services;
using SelriLio.State;

namespace SelriLio.Views
{
    public partial class MetricsPage : Page
    {
        /// <summary>
        /// Both dependencies stay null until Initialize runs, and the refresh and tick methods
        /// check them so that early size or load events draw nothing.
        /// </summary>
        private AppState? _appState;
        private DataStore? _dataStore;
        private DispatcherQueueTimer? _vuTimer;
        /// <summary>
        /// Second smoothing stage, which eases toward the first-stage value; its 0 to 1 range is
        /// what maps onto the needle angle.
        /// </summary>
        private double _vuDisplayLevel = 0;
        /// <summary>
        /// First smoothing stage, an exponential average of the shaped input level.
        /// </summary>
        private double _vuSmoothedInput = 0;

        // VU needle control points (set in OnVuCanvasSizeChanged)
        private Microsoft.UI.Xaml.Shapes.Line? _vuNeedle;
        private Microsoft.UI.Xaml.Shapes.Ellipse? _vuNeedleTip;
        /// <summary>
        /// Pivot x, pivot y, scale radius and needle length, all in canvas pixels, written by
        /// InitializeVuMeter and read on each timer tick; they are zero until the canvas has been
        /// laid out.
        /// </summary>
        private double _vuCx, _vuBy, _vuRadius, _vuNeedleLen;

        // Needle angle range (degrees from -90° rotation)
        private const double VuMinAngle = -80;
        /// <summary>
        /// Level 0 maps to -80 and level 1 to +80, a 160 degree sweep. Every angle has 90
        /// subtracted before cos and sin, so 0 points straight up on the y-down canvas: -80 becomes
        /// -170 degrees (left, slightly above the pivot) and +80 becomes -10 degrees (right,
        /// slightly above).
        /// </summary>
        private const double VuMaxAngle = 80;

        public MetricsPage()
        {
            InitializeComponent();
            // Each canvas is redrawn whenever its size changes, so both drawings follow layout and
            // window resizing.
            VuMeterCanvas.SizeChanged += OnVuCanvasSizeChanged;
            SparklineCanvas.SizeChanged += OnSparklineSizeChanged;
            // Loaded and Unloaded start and stop the VU timer, so it does not tick while the page
            // is off screen.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Must be called once before the page shows data. It stores the dependencies, creates the
        /// timer, fills the stats and latest transcription, and subscribes to AppState changes.
        /// </summary>
        public void Initialize(AppState appState, DataStore dataStore)
        {
            _appState = appState;
            _dataStore = dataStore;

            // The timer comes from this page's dispatcher queue, so ticks run on the UI thread and
            // may touch the canvas shapes directly.
            _vuTimer = DispatcherQueue.CreateTimer();
            _vuTimer.Interval = TimeSpan.FromMilliseconds(33); // ~30fps
            _vuTimer.Tick += OnVuTimerTick;

            RefreshStats();

            // Load initial latest transcription
            RefreshLastTranscription();

            // Live-update latest transcription when a new dictation completes.
            // Keep the handle so Teardown can detach — otherwise the AppState
            // subscription pins this page for the lifetime of the AppState.
            _appState.PropertyChanged += OnAppStatePropertyChanged;

            // If Loaded already fired before Initialize, OnLoaded found no timer, so the timer is
            // started here. Otherwise OnLoaded starts it later.
            if (IsLoaded) _vuTimer.Start();
        }

        /// <summary>
        /// Only a change to LastTranscription triggers work; the stats and the latest card are both
        /// reloaded from the DataStore, not from the event payload.
        /// </summary>
        private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppState.LastTranscription))
            {
                // The refresh is queued on the page's dispatcher queue, so the controls are
                // updated on the UI thread whichever thread raised the event.
                DispatcherQueue.TryEnqueue(() =>
                {
                    RefreshStats();
                    RefreshLastTranscription();
                });
            }
        }

        /// <summary>
        /// Reads the single most recent stored transcription and fills the text, its colour and the
        /// age and word-count line.
        /// </summary>
        public void RefreshLastTranscription()
        {
            if (_dataStore == null) return;
            var recent = _dataStore.GetRecentTranscriptions(1);

            if (recent.Count == 0)
            {
                // With no transcriptions the copy and history links keep whatever visibility they
                // already had, because only the populated path below sets them.
                MetricsTranscriptionText.Text = "No transcriptions yet.";
                MetricsTranscriptionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                MetricsTranscriptionMeta.Text = "";
                return;
            }

            var latest = recent[0];
            MetricsTranscriptionText.Text = latest.Text;
            // The text colour is picked once from the page's current ActualTheme and is not
            // updated here if the theme changes later.
            MetricsTranscriptionText.Foreground = new SolidColorBrush(
                ActualTheme == ElementTheme.Dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black);

            // Age buckets, for example: 45 seconds gives "just now", 90 minutes gives "1h ago"
            // because TotalHours is 1.5, and 30 hours gives "1d ago". Each value is truncated by
            // the int cast.
            var ago = DateTime.Now - latest.Timestamp;
            string timeStr = ago.TotalMinutes < 1 ? "just now"
                : ago.TotalHours < 1 ? $"{(int)ago.TotalMinutes}m ago"
                : ago.TotalDays < 1 ? $"{(int)ago.TotalHours}h ago"
                : $"{(int)ago.TotalDays}d ago";
            // Only the space character separates words, and RemoveEmptyEntries keeps double spaces
            // from counting: "hello  world" is 2 words.
            int wordCount = latest.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            MetricsTranscriptionMeta.Text = $"{timeStr}  {wordCount} words";

            MetricsCopyLink.Visibility = Visibility.Visible;
            MetricsViewHistoryLink.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies the newest stored transcription by querying the store again, not by reading the
        /// text block.
        /// </summary>
        private void OnMetricsCopyClicked(object sender, RoutedEventArgs e)
        {
            if (_dataStore == null) return;
            var recent = _dataStore.GetRecentTranscriptions(1);
            if (recent.Count > 0)
                ClipboardManager.SetText(recent[0].Text);
        }

        /// <summary>
        /// Climbs the visual tree from this page until it reaches a MainPage ancestor; if none is
        /// found the click does nothing.
        /// </summary>
        private void OnMetricsViewHistoryClicked(object sender, RoutedEventArgs e)
        {
            // Walk up visual tree to find MainPage, then navigate
            DependencyObject? parent = this.Parent;
            while (parent != null)
            {
                if (parent is MainPage mp)
                {
                    mp.NavigateToHistory();
                    break;
                }
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _vuTimer?.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _vuTimer?.Stop();
        }

        /// <summary>
        /// Stops the VU timer and detaches the AppState subscription so the
        /// page is no longer kept alive by either of them.
        /// </summary>
        public void Teardown()
        {
            _vuTimer?.Stop();
            if (_appState != null)
                _appState.PropertyChanged -= OnAppStatePropertyChanged;
        }

        /// <summary>
        /// Loads the cumulative stats and writes every summary field, then redraws the sparkline so
        /// the chart matches the same data.
        /// </summary>
        public void RefreshStats()
        {
            if (_dataStore == null) return;

            var stats = _dataStore.GetCumulativeStats();

            // Hero
            HeroWordsRun.Text = stats.TotalWords.ToString("N0");
            // The speed badge appears only from 1.1 upward. At 1.05 both parts are blank, and at
            // 2.34 it reads "2.3×" followed by the suffix.
            if (stats.SpeedMultiplier >= 1.1)
            {
                SpeedBadge.Text = $"{stats.SpeedMultiplier:F1}×";
                SpeedBadgeSuffix.Text = " faster than typing";
            }
            else
            {
                SpeedBadge.Text = "";
                SpeedBadgeSuffix.Text = "";
            }
            TypingTimeText.Text = FormatDuration(stats.TypingTimeEquivalent);

            // Time breakdown
            RecordingTimeText.Text = FormatDuration(stats.TotalDurationSeconds);
            // A negative time-saved value is shown as "0s", not as a negative duration.
            TimeSavedText.Text = FormatDuration(Math.Max(0, stats.TimeSavedSeconds));

            // Quick stats grid
            TranscriptionsText.Text = stats.TotalTranscriptions.ToString("N0");
            // A zero average shows a dash instead of "0".
            AvgWpmText.Text = stats.AverageWPM > 0 ? $"{stats.AverageWPM:F0}" : "—";
            AvgSessionText.Text = stats.AverageSessionSeconds > 0
                ? FormatDuration(stats.AverageSessionSeconds) : "—";
            KeystrokesText.Text = stats.KeystrokesSaved.ToString("N0");

            RefreshSparkline();
        }

        /// <summary>
        /// Builds a short text summary from the stats. The opening sentence is pluralised, with 1
        /// giving "1 transcription totaling ...". The time-saved sentence is added only above 60
        /// seconds, and the speed sentence only from a 1.1 multiplier, the same threshold the badge
        /// uses.
        /// </summary>
        private static string GenerateNarrative(CumulativeStats stats)
        {
            if (stats.TotalTranscriptions == 0)
                return "Start dictating to see your productivity story here.";

            var narrative = new System.Collections.Generic.List<string>();

            // Opening
            narrative.Add($"{stats.TotalTranscriptions:N0} transcription{(stats.TotalTranscriptions != 1 ? "s" : "")} " +
                $"totaling {stats.TotalWords:N0} words.");

            // Time story
            if (stats.TimeSavedSeconds > 60)
                narrative.Add($"{FormatDuration(stats.TimeSavedSeconds)} saved vs typing.");

            // Speed
            if (stats.SpeedMultiplier >= 1.1)
                narrative.Add($"{stats.SpeedMultiplier:F1}x faster than typing.");

            return string.Join(" ", narrative);
        }

        /// <summary>
        /// Formats seconds with the two largest units and truncates the rest: 3725 gives "1h 2m",
        /// 125 gives "2m 5s", and 45 gives "45s". Hours are not rolled into days, so 90000 gives
        /// "25h 0m".
        /// </summary>
        private static string FormatDuration(double totalSeconds)
        {
            var ts = TimeSpan.FromSeconds(totalSeconds);
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}h {ts.Minutes}m";
            if (ts.TotalMinutes >= 1)
                return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
            return $"{ts.Seconds}s";
        }

        private void OnVuCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            InitializeVuMeter(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Rebuilds the whole meter from scratch for the given size. Sizes under 20 pixels return
        /// before clearing, so the earlier drawing stays; a radius under 20 returns after clearing,
        /// leaving the canvas empty.
        /// </summary>
        private void InitializeVuMeter(double w, double h)
        {
            if (w < 20 || h < 20) return;
            var canvas = VuMeterCanvas;
            canvas.Children.Clear();

            double arcBottomY = h - 20.0;  // bottom lip = VU pivot
            // The radius is limited by both width and height. For a 200 by 140 canvas, arcBottomY
            // is 120 and radius = min(90, 84) = 84. The pivot is then at x 100, y 60 + 29.4 =
            // 89.4, and the needle length is 66.
            double radius = Math.Min(w / 2 - 10, arcBottomY * 0.70);
            if (radius < 20) return;
            double cx = w / 2;
            double by = arcBottomY / 2 + radius * 0.35;  // pivot with padding for VU knob
            _vuCx = cx;
            _vuBy = by;
            _vuRadius = radius;
            _vuNeedleLen = radius - 18;

            // Faint background arc spanning the full needle sweep
            double arcStartRad = (VuMinAngle - 90) * Math.PI / 180;
            double arcEndRad = (VuMaxAngle - 90) * Math.PI / 180;
            var outerArc = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = new Microsoft.UI.Xaml.Media.PathGeometry
                {
                    Figures = { new Microsoft.UI.Xaml.Media.PathFigure {
                        StartPoint = new Windows.Foundation.Point(
                            cx + radius * Math.Cos(arcStartRad),
                            by + radius * Math.Sin(arcStartRad)),
                        Segments = {
                            new Microsoft.UI.Xaml.Media.ArcSegment {
                                Size = new Windows.Foundation.Size(radius, radius),
                                SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
                                IsLargeArc = false,
                                Point = new Windows.Foundation.Point(
                                    cx + radius * Math.Cos(arcEndRad),
                                    by + radius * Math.Sin(arcEndRad))
                            }
                        }
                    }}
                },
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(25, 128, 128, 128)),
                StrokeThickness = 1.0
            };
            canvas.Children.Add(outerArc);

            // Red zone from 0 VU (70% of the sweep) to the end of the scale
            var redZoneGeometry = new Microsoft.UI.Xaml.Media.PathGeometry();
            var redZoneFigure = new Microsoft.UI.Xaml.Media.PathFigure();
            // The red zone starts at 70% of the sweep: -80 + 0.7 × 160 = 32 degrees, so -58 on the
            // canvas. It is drawn 2 pixels outside the scale radius so it sits just outside the
            // ticks.
            double zoneStartRad = (VuMinAngle + 0.7 * (VuMaxAngle - VuMinAngle) - 90) * Math.PI / 180;
            double zoneEndRad = (VuMaxAngle - 90) * Math.PI / 180;
            redZoneFigure.StartPoint = new Windows.Foundation.Point(
                cx + (radius + 2) * Math.Cos(zoneStartRad),
                by + (radius + 2) * Math.Sin(zoneStartRad));
            redZoneFigure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
            {
                Size = new Windows.Foundation.Size(radius + 2, radius + 2),
                SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
                IsLargeArc = false,
                Point = new Windows.Foundation.Point(
                    cx + (radius + 2) * Math.Cos(zoneEndRad),
                    by + (radius + 2) * Math.Sin(zoneEndRad))
            });
            redZoneGeometry.Figures.Add(redZoneFigure);
            var redZone = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = redZoneGeometry,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(65, 255, 0, 0)),
                StrokeThickness = 3
            };
            canvas.Children.Add(redZone);

            // Major ticks with dB labels
            var majorTicks = new (string Label, double Fraction)[]
            {
                ("-20", 0.0), ("-10", 0.15), ("-7", 0.25), ("-5", 0.35),
                ("-3", 0.5), ("0", 0.7), ("+1", 0.8), ("+3", 1.0)
            };
            foreach (var (label, fraction) in majorTicks)
            {
                double tickAngle = (VuMinAngle + fraction * (VuMaxAngle - VuMinAngle) - 90) * Math.PI / 180;
                bool inRedZone = fraction >= 0.7;
                double tickInner = radius - 5;
                double tickOuter = radius;
                var tick = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = cx + tickInner * Math.Cos(tickAngle),
                    Y1 = by + tickInner * Math.Sin(tickAngle),
                    X2 = cx + tickOuter * Math.Cos(tickAngle),
                    Y2 = by + tickOuter * Math.Sin(tickAngle),
                    Stroke = new SolidColorBrush(inRedZone
                        ? Windows.UI.Color.FromArgb(200, 255, 0, 0)
                        : Windows.UI.Color.FromArgb(115, 128, 128, 128)),
                    StrokeThickness = label == "0" ? 2 : 1
                };
                canvas.Children.Add(tick);

                double labelRadius = radius - 16;
                // The label font scales with the radius, clamped between 6 and 8 points; a radius
                // of 84 gives 7.56.
                double labelFontSize = Math.Max(6, Math.Min(8, radius * 0.09));
                // The label width is estimated at 0.55 of the font size per character, so
                // subtracting half of it centres the text on the tick direction.
                double labelWidth = label.Length * labelFontSize * 0.55;
                var tickLabel = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = label,
                    FontSize = labelFontSize,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(inRedZone
                        ? Windows.UI.Color.FromArgb(215, 255, 0, 0)
                        : Windows.UI.Color.FromArgb(140, 128, 128, 128))
                };
                Canvas.SetLeft(tickLabel, cx + labelRadius * Math.Cos(tickAngle) - labelWidth / 2);
                Canvas.SetTop(tickLabel, by + labelRadius * Math.Sin(tickAngle) - labelFontSize * 0.6);
                canvas.Children.Add(tickLabel);
            }

            // Minor ticks between the labelled ones
            double[] minorTicks = { 0.07, 0.2, 0.3, 0.42, 0.6, 0.75, 0.9 };
            foreach (var fraction in minorTicks)
            {
                double tickAngle = (VuMinAngle + fraction * (VuMaxAngle - VuMinAngle) - 90) * Math.PI / 180;
                bool inRedZone = fraction >= 0.7;
                var minorTick = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = cx + (radius - 3) * Math.Cos(tickAngle),
                    Y1 = by + (radius - 3) * Math.Sin(tickAngle),
                    X2 = cx + radius * Math.Cos(tickAngle),
                    Y2 = by + radius * Math.Sin(tickAngle),
                    Stroke = new SolidColorBrush(inRedZone
                        ? Windows.UI.Color.FromArgb(100, 255, 0, 0)
                        : Windows.UI.Color.FromArgb(40, 128, 128, 128)),
                    StrokeThickness = 0.5
                };
                canvas.Children.Add(minorTick);
            }

            // "VU" label at bottom center of arc
            var vuLabel = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "VU",
                FontSize = Math.Max(7, Math.Min(10, radius * 0.10)),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontFamily = new FontFamily("Georgia"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(100, 128, 128, 128))
            };
            // The fixed offsets place the "VU" text just above and roughly centred on the pivot.
            Canvas.SetLeft(vuLabel, cx - 7);
            Canvas.SetTop(vuLabel, by - 18);
            canvas.Children.Add(vuLabel);

            // VU pivot knob
            var pivotDot = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 6, Height = 6,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 128, 128, 128))
            };
            Canvas.SetLeft(pivotDot, cx - 3);
            Canvas.SetTop(pivotDot, by - 3);
            canvas.Children.Add(pivotDot);

            // Create needle + stash control points for animation
            double restingAngle = (VuMinAngle - 90) * Math.PI / 180;
            _vuNeedle = new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = cx, Y1 = by,
                X2 = cx + _vuNeedleLen * Math.Cos(restingAngle),
                Y2 = by + _vuNeedleLen * Math.Sin(restingAngle),
                Stroke = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            canvas.Children.Add(_vuNeedle);

            // Needle tip (cap marker)
            _vuNeedleTip = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 4, Height = 4,
                Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            };
            // The tip circle is 4 pixels wide, so offsetting by 2 centres it on the needle end;
            // the timer tick repeats this on every move.
            Canvas.SetLeft(_vuNeedleTip, _vuNeedle.X2 - 2);
            Canvas.SetTop(_vuNeedleTip, _vuNeedle.Y2 - 2);
            canvas.Children.Add(_vuNeedleTip);
        }


        /// <summary>
        /// Runs each frame. It does nothing until both Initialize and a successful
        /// InitializeVuMeter have run.
        /// </summary>
        private void OnVuTimerTick(DispatcherQueueTimer sender, object args)
        {
            if (_appState == null || _vuNeedle == null) return;

            // Pull latest async levels from native recording engine
            _appState.PollRecorderLevels();

            // pow(0.65) gives headroom on short utterances; idle input is zero.
            double inputLevel = _appState.CurrentState == RecordingState.Recording
                ? Math.Pow(_appState.AudioMeterLevel, 0.65)
                : 0;

            // Two smoothing stages make the needle rise and fall gradually. From rest with a
            // constant input of 1, the first tick gives smoothed 0.3 and display 0.075, and the
            // second gives smoothed 0.51 and display about 0.18.
            _vuSmoothedInput = _vuSmoothedInput * 0.7 + inputLevel * 0.3;
            _vuDisplayLevel += (_vuSmoothedInput - _vuDisplayLevel) * 0.25;

            // The display level is clamped to 0..1 before mapping, so the needle never swings past
            // either end of the scale.
            double angleDeg = VuMinAngle + Math.Clamp(_vuDisplayLevel, 0, 1) * (VuMaxAngle - VuMinAngle);
            double angleRad = (angleDeg - 90) * Math.PI / 180;

            double pivotX = _vuCx;
            double pivotY = _vuBy;
            _vuNeedle.X2 = pivotX + _vuNeedleLen * Math.Cos(angleRad);
            _vuNeedle.Y2 = pivotY + _vuNeedleLen * Math.Sin(angleRad);

            // Red at peak zone, accent otherwise
            Brush needleColor = (_vuDisplayLevel >= 0.7)
                ? new SolidColorBrush(Microsoft.UI.Colors.Red)
                : (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            _vuNeedle.Stroke = needleColor;
            _vuNeedleTip!.Fill = needleColor;
            Canvas.SetLeft(_vuNeedleTip, _vuNeedle.X2 - 2);
            Canvas.SetTop(_vuNeedleTip, _vuNeedle.Y2 - 2);
        }

        /// <summary>
        /// Redraws the chart at the new size, since the bars are laid out from the canvas's actual
        /// width and height.
        /// </summary>
        private void OnSparklineSizeChanged(object sender, SizeChangedEventArgs e)
        {
            RefreshSparkline();
        }

        /// <summary>
        /// Draws up to seven days as stacked bars, with the time-saved part above the voice part,
        /// plus horizontal grid lines, y-axis labels in minutes or hours, and two-letter day names.
        /// </summary>
        private void RefreshSparkline()
        {
            if (_dataStore == null) return;

            // Clear existing bars
            SparklineCanvas.Children.Clear();

            double canvasW = SparklineCanvas.ActualWidth;
            double canvasH = SparklineCanvas.ActualHeight;
            if (canvasW < 20 || canvasH < 20) return;

            // Load 7-day stats
            var days = _dataStore.GetDailyStats(7);

            // Find max scale (voice + time saved in minutes)
            double maxScale = days.Max(d => d.VoiceMinutes + d.TimeSavedMinutes);
            if (maxScale <= 0)
            {
                // No data — show "No data" text
                var noData = new TextBlock
                {
                    Text = "No data",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray)
                };
                Canvas.SetLeft(noData, canvasW / 2 - 20);
                Canvas.SetTop(noData, canvasH / 2 - 8);
                SparklineCanvas.Children.Add(noData);
                return;
            }

            // Chart area
            double labelH = 14;  // space for day names at bottom
            double barAreaH = canvasH - labelH;
            double barSpacing = 3;
            double labelWidth = 22;  // space for y-axis labels on left
            double usableW = canvasW - labelWidth;
            // The seven bars share the width left after the 22 pixel label column and six 3 pixel
            // gaps. A 300 pixel canvas gives (278 - 18) / 7, about 37.1 pixels per bar.
            double barWidth = (usableW - barSpacing * 6) / 7;
            if (barWidth < 2) barWidth = 2;  // minimum

            // Y-axis: aim for ~3-4 labels with nice round numbers
            double[] niceSteps = { 1, 2, 5, 10, 15, 30, 60, 120 };
            // Past 8 hours no nice step fits, so whole hours keep it to 4 lines.
            double yStep = Math.Ceiling(maxScale / 240) * 60;
            // The first step that gives at most 4 intervals is used. For a maxScale of 25, 1, 2
            // and 5 all give too many, so 10 is chosen and lines are drawn at 0, 10 and 20. For
            // 600, no listed step fits, so the fallback above gives ceil(600 / 240) × 60 = 180.
            foreach (var step in niceSteps)
            {
                if (maxScale / step <= 4) { yStep = step; break; }
            }

            // Grid lines + Y labels
            var gridPen = new SolidColorBrush(Windows.UI.Color.FromArgb(50, 160, 160, 160));
            var labelBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 180, 180, 180));
            // Lines start at 0 and stop at the last multiple of the step that does not exceed
            // maxScale, so there is no line at the very top unless maxScale is an exact multiple.
            for (double val = 0; val <= maxScale; val += yStep)
            {
                // Canvas y grows downward, so the value is subtracted from the bar area height: 0
                // sits on the baseline and maxScale at the top.
                double y = barAreaH - (val / maxScale * barAreaH);

                // Grid line
                var gridLine = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = usableW, Height = 0.5,
                    Fill = gridPen
                };
                Canvas.SetLeft(gridLine, labelWidth);
                Canvas.SetTop(gridLine, y);
                SparklineCanvas.Children.Add(gridLine);

                // Y label
                string label = val >= 60 ? $"{val / 60:F0}h" : $"{val:F0}m";
                var yLabel = new TextBlock
                {
                    Text = label,
                    FontSize = 7,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = labelBrush
                };
                Canvas.SetLeft(yLabel, 0);
                Canvas.SetTop(yLabel, y - 5);
                SparklineCanvas.Children.Add(yLabel);
            }

            // Recalculate barWidth with adjusted usable area
            usableW = canvasW - labelWidth;
            barWidth = (usableW - barSpacing * 6) / 7;
            if (barWidth < 2) barWidth = 2;

            // Draw bars
            var savedColor = new SolidColorBrush(
                Windows.UI.Color.FromArgb(0x99, 0x66, 0xBB, 0x6A));  // #9966BB6A
            var spokenColor = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];

            // Days are drawn left to right in the order GetDailyStats returns them, with at most
            // seven drawn.
            for (int i = 0; i < days.Count && i < 7; i++)
            {
                var entry = days[i];
                double voiceH = entry.VoiceMinutes / maxScale * barAreaH;
                // Both heights use the same scale as the grid lines, so the bars line up with the
                // y labels.
                double savedH = entry.TimeSavedMinutes / maxScale * barAreaH;
                double x = labelWidth + i * (barWidth + barSpacing);

                // Draw time-saved underneath (stacked behind)
                if (savedH > 0)
                {
                    var savedBar = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Width = barWidth,
                        Height = Math.Max(2, savedH),
                        RadiusX = 2, RadiusY = 2,
                        Fill = savedColor,
                        Opacity = 0.7
                    };
                    Canvas.SetLeft(savedBar, x);
                    // The saved segment is placed directly above the voice segment, so the top of
                    // the stack marks voice plus saved minutes.
                    Canvas.SetTop(savedBar, barAreaH - voiceH - savedH);
                    SparklineCanvas.Children.Add(savedBar);
                }

                // Draw voice time on top
                if (voiceH > 0)
                {
                    var voiceBar = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Width = barWidth,
                        Height = Math.Max(2, voiceH),
                        RadiusX = 2, RadiusY = 2,
                        Fill = spokenColor,
                        Opacity = 0.7
                    };
                    Canvas.SetLeft(voiceBar, x);
                    Canvas.SetTop(voiceBar, barAreaH - voiceH);
                    SparklineCanvas.Children.Add(voiceBar);
                }

                // Day label
                string dayName = entry.Date.ToString("ddd");
                var dayLabel = new TextBlock
                {
                    Text = dayName.Length > 2 ? dayName.Substring(0, 2) : dayName,
                    FontSize = 8,
                    Foreground = labelBrush,
                    FontFamily = new FontFamily("Consolas")
                };
                // The label is shifted 5 pixels left of the bar's centre line so that two
                // characters sit roughly centred under the bar.
                Canvas.SetLeft(dayLabel, x + barWidth / 2 - 5);
                Canvas.SetTop(dayLabel, barAreaH + 2);
                SparklineCanvas.Children.Add(dayLabel);
            }
        }

        /// <summary>
        /// Pointer enter and exit on the cards have no effect in these handlers.
        /// </summary>
        private void OnCardPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        private void OnCardPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }
    }
}
