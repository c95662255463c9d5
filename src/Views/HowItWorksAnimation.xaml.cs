/*
 * Loops a 15-second demonstration of push-to-talk dictation by recomputing each element's opacity,
 * size, margin and colors from elapsed time on every tick of a dispatcher timer set to about
 * 30fps. Loading copies the hotkey name into its label, builds both waveform bar sets and starts
 * the timer, and unloading stops it. Each tick reduces elapsed seconds modulo the cycle length and
 * hands both values to UpdatePhase, which sorts the cycle time into one of six phases and drives
 * every visual from that phase. Blink and mouth toggles count ticks rather than seconds, while the
 * waveforms follow absolute elapsed time.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace SelriLio.Views;

/// <summary>
/// Declarative animation of the full push-to-talk flow.
/// Driven by a 30fps timer so we can animate opacity and visibility without Storyboards.
/// </summary>
public partial class HowItWorksAnimation : UserControl
{
    /// <summary>
    /// Non-null only while running; Start treats a non-null timer as already started and does
    /// nothing.
    /// </summary>
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Reset on every Start, so restarting after Stop begins again at the cursor phase.
    /// </summary>
    private DateTime _startTime;
    private bool _cursorVisible = true;
    /// <summary>
    /// Null until the first badge update, so that first update always builds the badge brushes.
    /// </summary>
    private Color? _lastBadgeColor;
    /// <summary>
    /// Counts ticks, not time, toward the next cursor blink toggle.
    /// </summary>
    private int _cursorBlinkFrame;
    private int _mouthFrame;
    private bool _mouthOpen = true;

    /// <summary>
    /// Read into HotkeyLabel only on Loaded, but read into the step-2 text on every tick.
    /// </summary>
    public string HotkeyName { get; set; } = "Right Ctrl";

    // 15s cycle:
    //  0.0 - 3.0s:  Cursor in text field, nothing visible
    //  3.0 - 5.0s:  Finger descends, hotkey fades in
    //  5.0 - 9.0s:  Recording! Pill appears, waveform, face talks, menu bar pulse
    //  9.0 - 11.0s:  Release — pill fades, face fades
    // 11.0 - 13.0s:  Text appears
    // 13.0 - 15.0s:  Text fades, then reset
    private const double CycleDuration = 15.0;
    private const double CursorEnd = 3.0;
    private const double ApproachEnd = 5.0;
    private const double RecordingEnd = 9.0;
    private const double ReleaseEnd = 11.0;
    /// <summary>
    /// The final phase runs from here to CycleDuration, and the boundaries must increase so that
    /// exactly one phase flag is true.
    /// </summary>
    private const double DisplayEnd = 13.0;

    public HowItWorksAnimation()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Sizes must match the loop counts in CreateWaveformBars and the counts passed to
    /// AnimateWaveform.
    /// </summary>
    private readonly Shapes.Rectangle[] _menuBars = new Shapes.Rectangle[12];
    private readonly Shapes.Rectangle[] _pillBars = new Shapes.Rectangle[17];

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set hotkey name
        HotkeyLabel.Text = HotkeyName;

        // Create waveform bars
        CreateWaveformBars();

        // The bars must exist before the recording phase calls AnimateWaveform on them.
        Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Stop();
    }

    public void Start()
    {
        if (_timer != null) return;
        _startTime = DateTime.UtcNow;

        // A timer from this control's own queue ticks on the UI thread, so the handler can touch
        // elements directly.
        _timer = DispatcherQueue.CreateTimer();
        // Roughly 33.3 ms per tick.
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30); // 30fps
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        // Clearing the field lets a later Start create a fresh timer.
        _timer = null;
    }

    private void CreateWaveformBars()
    {
        // Menu bar waveform (12 bars, 2px wide, 3px gap)
        MenuBarWaveform.Children.Clear();
        // Clearing the canvas first means a repeated Loaded replaces the bars rather than
        // duplicating them, and the array slots are overwritten.
        for (int i = 0; i < 12; i++)
        {
            var bar = new Shapes.Rectangle
            {
                Width = 2,
                Height = 2,
                Fill = new SolidColorBrush(Color.FromArgb(255, 48, 209, 88)),
                RadiusX = 1,
                RadiusY = 1,
            };
            // Bar i sits at x = 3i, so the last bar starts at 33. The top set here is replaced by
            // AnimateWaveform.
            Canvas.SetLeft(bar, i * 3.0);
            Canvas.SetTop(bar, 5);
            MenuBarWaveform.Children.Add(bar);
            _menuBars[i] = bar;
        }

        // Pill waveform (17 bars, 2.5px wide, 3.5px gap)
        PillWaveform.Children.Clear();
        for (int i = 0; i < 17; i++)
        {
            var bar = new Shapes.Rectangle
            {
                Width = 2.5,
                Height = 2,
                Fill = new SolidColorBrush(Microsoft.UI.Colors.White),
                RadiusX = 1,
                RadiusY = 1,
            };
            // Bar i sits at x = 3.5i, so the last bar starts at 56.
            Canvas.SetLeft(bar, i * 3.5);
            Canvas.SetTop(bar, 7);
            PillWaveform.Children.Add(bar);
            _pillBars[i] = bar;
        }
    }

    private void OnTick(DispatcherQueueTimer sender, object args)
    {
        // Wall-clock time keeps the animation on schedule even when ticks arrive late. For
        // example, 37.2 s elapsed gives t = 7.2, which falls in the recording phase.
        var elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;
        var t = elapsed % CycleDuration;

        // The unwrapped elapsed time is passed on so the waveform motion stays continuous when t
        // wraps to 0.
        UpdatePhase(t, elapsed);
    }

    private void UpdatePhase(double t, double elapsed)
    {
        // For any t in [0, 15) exactly one of these flags is true.
        bool isCursor = t < CursorEnd;
        bool isApproach = t >= CursorEnd && t < ApproachEnd;
        bool isRecording = t >= ApproachEnd && t < RecordingEnd;
        bool isRelease = t >= RecordingEnd && t < ReleaseEnd;
        bool isDisplay = t >= ReleaseEnd && t < DisplayEnd;
        bool isReset = t >= DisplayEnd;

        // Blinking cursor in text field (~500ms at 30fps = 15 ticks)
        _cursorBlinkFrame++;
        if (_cursorBlinkFrame >= 15)
        {
            _cursorVisible = !_cursorVisible;
            _cursorBlinkFrame = 0;
        }

        // Blinking cursor: visible during cursor and approach, steady during recording
        var showCursor = isCursor || isApproach || (isRecording && !isRelease && !isDisplay && !isReset);
        BlinkingCursor.Opacity = showCursor ? (_cursorVisible ? 1.0 : 0.0) : 0.0;

        // Transcribed text: fades in after release
        if (isDisplay)
        {
            // Fades in over 0.4 s; at t = 11.2 the opacity is 0.5.
            var textFade = Math.Min(1.0, (t - ReleaseEnd) / 0.4);
            TranscribedText.Opacity = textFade;
        }
        else if (isReset)
        {
            // Fades out over the whole 1 s after 13 s; at t = 13.5 the opacity is 0.5, and it
            // stays 0 from 14 s until the wrap.
            var fadeOut = Math.Min(1.0, (t - DisplayEnd) / 1.0);
            TranscribedText.Opacity = 1.0 - fadeOut;
        }
        else
        {
            TranscribedText.Opacity = 0.0;
        }

        // Menu bar recording indicator
        if (isRecording)
        {
            MenuBarRecordingIndicator.Opacity = 1.0;

            // Animate menu bar waveform
            AnimateWaveform(_menuBars, 12, elapsed, 12.0, 0.3);
        }
        else if (isApproach)
        {
            // The indicator is fully lit by 3.5 s, well before recording begins at 5 s.
            var fade = Math.Min(1.0, (t - CursorEnd) / 0.5);
            MenuBarRecordingIndicator.Opacity = fade;
        }
        else if (isRelease)
        {
            // Fades from 9.0 s to 9.5 s, then stays 0 for the rest of the release phase.
            var fade = Math.Min(1.0, (t - RecordingEnd) / 0.5);
            MenuBarRecordingIndicator.Opacity = 1.0 - fade;
        }
        else
        {
            MenuBarRecordingIndicator.Opacity = 0.0;
        }

        // Recording pill
        if (isRecording)
        {
            RecordingPill.Opacity = 1.0;

            // Animate pill waveform (shorter bars, more active)
            AnimateWaveform(_pillBars, 17, elapsed, 16.0, 0.4);
        }
        else if (isApproach)
        {
            // The pill fades in faster than the indicator, reaching full opacity at 3.3 s.
            var fade = Math.Min(1.0, (t - CursorEnd) / 0.3);
            RecordingPill.Opacity = fade;
        }
        else if (isRelease)
        {
            var fade = Math.Min(1.0, (t - RecordingEnd) / 0.5);
            RecordingPill.Opacity = 1.0 - fade;
        }
        else
        {
            RecordingPill.Opacity = 0.0;
        }

        // Talking face — bottom-right dot with mouth opening/closing
        if (isRecording)
        {
            // The face appears only at the start of recording and is full by 5.3 s.
            var faceFade = Math.Min(1.0, (t - ApproachEnd) / 0.3);
            TalkingFace.Opacity = faceFade;

            // Mouth open/closed toggle (~300ms each = 9 frames at 30fps)
            _mouthFrame++;
            // The mouth toggles every 9 ticks. The counter resets in the other branches, so each
            // cycle's recording starts with the mouth open.
            if (_mouthFrame >= 9)
            {
                _mouthOpen = !_mouthOpen;
                _mouthFrame = 0;
            }
            MouthOpen.Opacity = _mouthOpen ? 1.0 : 0.0;
            MouthClosed.Opacity = _mouthOpen ? 0.0 : 1.0;
        }
        else if (isRelease)
        {
            var fade = Math.Min(1.0, (t - RecordingEnd) / 0.5);
            TalkingFace.Opacity = 1.0 - fade;
            _mouthFrame = 0;
            _mouthOpen = true;
            MouthOpen.Opacity = 1.0;
            MouthClosed.Opacity = 0.0;
        }
        else
        {
            TalkingFace.Opacity = 0.0;
            _mouthFrame = 0;
            _mouthOpen = true;
            MouthOpen.Opacity = 1.0;
            MouthClosed.Opacity = 0.0;
        }

        // Hotkey indicator badge
        if (isApproach || isRecording || isRelease)
        {
            // Badge visibility / position
            double badgeOpacity = 1.0;
            if (isApproach)
            {
                // Appear immediately, then descend ~1s after arrival
                badgeOpacity = Math.Min(1.0, (t - CursorEnd) / 0.3);
            }
            else if (isRelease)
            {
                // Fades out over 9.0–9.5 s; Math.Max keeps the opacity from going negative
                // afterwards.
                badgeOpacity = Math.Max(0.0, 1.0 - (t - RecordingEnd) / 0.5);
            }

            HotkeyIndicator.Opacity = badgeOpacity;

            // Badge stays at bottom during approach, rises to top once recording (tucked behind indicator)
            double raiseProgress; // 0 = at bottom, 1 = at top
            // During approach the progress holds at 0 until 4.0 s, then ramps to 1 by 4.6 s; at t
            // = 4.3 it is 0.5. On release it falls back to 0 within 0.25 s.
            if (isApproach)
                raiseProgress = Math.Clamp((t - CursorEnd - 1.0) / 0.6, 0.0, 1.0);
            else if (isRecording)
                raiseProgress = 1.0;
            else
                raiseProgress = 1.0 - Math.Clamp((t - RecordingEnd) / 0.25, 0.0, 1.0);

            // Animate finger/key gap height
            FingerKeyGap.Height = 10.0 * (1.0 - raiseProgress);

            // Animate badge position
            FingerContainer.Margin = new Thickness(0, raiseProgress * 6, 0, 0);

            // Key cap stays in sync after re-arrange
            KeyCap.Margin = new Thickness(0, raiseProgress * 3, 0, 0);

            // Brighten key cap on press
            byte capBright = (byte)(58 + (int)(raiseProgress * 32));
            // The gray runs from 58 at rest to 90 when fully raised; at progress 0.5 it is 58 + 16
            // = 74.
            KeyCap.Background = new SolidColorBrush(Color.FromArgb(255, capBright, capBright, capBright));
            // The border alpha runs from 119 to 187 as the key is pressed.
            byte borderAlpha = (byte)(119 + (int)(raiseProgress * 68));
            KeyCap.BorderBrush = new SolidColorBrush(Color.FromArgb(borderAlpha, 255, 255, 255));
        }
        else
        {
            // Restores the rest layout so the next approach starts with the finger at the bottom.
            HotkeyIndicator.Opacity = 0.0;
            FingerKeyGap.Height = 10.0;
            FingerContainer.Margin = new Thickness(0);
            KeyCap.Margin = new Thickness(0);
        }

        // Step instruction badge
        UpdateStepBadge(t, isCursor, isApproach, isRecording, isRelease, isDisplay, isReset);
    }

    /// <summary>
    /// Maps the current phase to a step number, a caption and an accent color, then sets the
    /// badge's opacity.
    /// </summary>
    private void UpdateStepBadge(double t, bool isCursor, bool isApproach, bool isRecording,
        bool isRelease, bool isDisplay, bool isReset)
    {
        string text;
        int step;
        Color color;

        if (isCursor)
        {
            step = 1;
            text = "Click where you want to type";
            color = Color.FromArgb(255, 255, 214, 10); // yellow
        }
        else if (isApproach)
        {
            step = 2;
            text = $"Hold {HotkeyName} to record";
            color = Color.FromArgb(255, 48, 209, 88); // green
        }
        else if (isRecording)
        {
            step = 3;
            text = "Recording as you speak";
            color = Color.FromArgb(255, 48, 209, 88); // green
        }
        else if (isRelease)
        {
            step = 4;
            text = "Release to transcribe";
            color = Color.FromArgb(255, 10, 180, 255); // cyan
        }
        else if (isDisplay || isReset)
        {
            step = 5;
            text = "Typed!";
            color = Color.FromArgb(255, 10, 180, 255); // cyan
        }
        else
        {
            // Reached only when no phase flag is set, in which case the badge is hidden.
            StepBadge.Opacity = 0.0;
            return;
        }

        // Update text and color (skip expensive brush recreation when color unchanged)
        StepNumber.Text = step.ToString();
        StepText.Text = text;
        // Steps 2 and 3 share green and steps 4 and 5 share cyan, so the brushes are rebuilt three
        // times per cycle: for yellow, green and cyan.
        if (_lastBadgeColor != color)
        {
            _lastBadgeColor = color;
            StepCircle.Background = new SolidColorBrush(color);
            // The fill uses alpha 30/255 and the border 77/255, giving translucent tints of the
            // step color.
            StepBadge.Background = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));
            StepBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(77, color.R, color.G, color.B));
            StepBadge.BorderThickness = new Thickness(1);
        }

        // Fade in/out
        double badgeFade = 1.0;
        // Step 5 stays fully visible through the display phase and fades over 13–14 s. Step 1
        // fades in over the first 0.3 s of the cycle.
        if (isReset)
        {
            badgeFade = Math.Max(0, 1.0 - (t - DisplayEnd) / 1.0);
        }
        else if (isCursor && t < 0.3)
        {
            badgeFade = t / 0.3;
        }

        StepBadge.Opacity = badgeFade;
    }

    private static void AnimateWaveform(Shapes.Rectangle[] bars, int count, double time, double maxHeight, double damping)
    {
        // The center is 5.5 for 12 bars and 8 for 17 bars.
        double center = (count - 1) / 2.0;
        // Varies between 0.2 and 0.8 with a period of about 9 s, slowly swelling and shrinking the
        // whole waveform.
        double sineBase = 0.5 + Math.Sin(time * 0.7) * 0.3;

        for (int i = 0; i < count; i++)
        {
            // The distance is 0 at the center and 1 at the ends. With a damping of 0.3, the end
            // bars are scaled to 0.7.
            double distanceFromCenter = Math.Abs(i - center) / center;
            double scale = 1.0 - distanceFromCenter * damping;

            // Ranges from 0 to 1. A 0.4 radian offset per bar makes the peak travel across the
            // bars.
            double wave = Math.Sin(time * 8.0 + i * 0.4) * 0.5 + 0.5;
            double normalizedLevel = Math.Pow(sineBase, 0.7) * wave * scale;

            // Maps a level of 0–1 onto heights from 2 to maxHeight, and the clamp keeps the result
            // in that range.
            double height = 2.0 + normalizedLevel * (maxHeight - 2.0);
            height = Math.Max(2.0, Math.Min(maxHeight, height));

            bars[i].Height = height;
            // Centers each bar vertically in a band maxHeight tall; a height of 8 with a maxHeight
            // of 12 gives a top of 2.
            Canvas.SetTop(bars[i], (maxHeight - height) / 2.0);

            // Opacity is 1 at the center and falls to 0.7 at the ends.
            double opacity = 1.0 - (distanceFromCenter * 0.3);
            bars[i].Opacity = Math.Max(0.3, opacity);
        }
    }
}
