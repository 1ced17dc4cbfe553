using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MayoPrompt.Models;
using MayoPrompt.Services;
// System.Drawing is a global using, so these names would otherwise be ambiguous.
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;

namespace MayoPrompt;

/// <summary>
/// The prompting stage. It reads the settings once and keeps its current state in fields; the
/// owner learns of changes through the events and decides what to keep.
/// </summary>
public partial class PromptStageWindow : Window
{
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0x4A, 0x3C));
    private static readonly Brush GuideBrush = new SolidColorBrush(Color.FromArgb(0x38, 0xE8, 0x4A, 0x3C));

    private readonly DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly IReadOnlyList<PromptBeatToken> _tokens = [];
    private readonly bool _wordFocus;
    private readonly string _monitorName;
    private readonly int _countdownSeconds;
    private readonly double _lineHeight;
    private readonly double _textWidthPercent;
    private readonly Brush _background;
    private double _scrollSpeed;
    private int _beatsPerMinute;
    private bool _fullScreen;
    private bool _blackout;
    private bool _mirrorHorizontal;
    private bool _mirrorVertical;
    private bool _focusGuide;
    private bool _playing;
    private bool _atEnd;
    private double _offset;
    private int _cueIndex;
    private TimeSpan _cueElapsed;
    private TimeSpan _lastFrame;
    private int _countdownLeft;

    public PromptStageWindow(string scriptText, AppSettings settings)
    {
        InitializeComponent();
        _wordFocus = settings.PresentationMode == AppSettings.PresentationModeWordFocus;
        _scrollSpeed = settings.ScrollSpeed;
        _beatsPerMinute = settings.FocusBeatsPerMinute;
        _fullScreen = settings.FullScreen;
        _mirrorHorizontal = settings.MirrorHorizontal;
        _mirrorVertical = settings.MirrorVertical;
        _focusGuide = settings.ShowFocusGuide;
        _monitorName = settings.SelectedMonitor;
        _countdownSeconds = settings.StartWithCountdown ? settings.CountdownSeconds : 0;
        _lineHeight = settings.StageFontSize * settings.LineSpacing;
        _textWidthPercent = settings.TextWidthPercent;
        // MainWindow normalizes the settings first, so the colours are valid #AARRGGBB values.
        _background = ParseBrush(settings.PromptBackground);

        // Window font and foreground are inherited by every TextBlock on the stage.
        FontFamily = new FontFamily(settings.StageFontFamily);
        FontSize = settings.StageFontSize;
        Foreground = ParseBrush(settings.PromptForeground);
        Topmost = settings.StageTopmost;
        ScriptText.Text = scriptText;
        ScriptText.LineHeight = _lineHeight;
        ScriptText.TextAlignment = Enum.TryParse(settings.TextAlignment, out TextAlignment alignment)
            ? alignment
            : TextAlignment.Center;
        FocusOrp.Foreground = AccentBrush;
        FocusGuide.Background = GuideBrush;
        FocusGuide.Height = _lineHeight;
        CountdownText.FontSize = settings.StageFontSize * 2;

        if (_wordFocus)
        {
            _tokens = BeatTimingService.Tokenize(scriptText);
            ScrollCanvas.Visibility = Visibility.Collapsed;
            ShowCue();
        }
        else
        {
            FocusPanel.Visibility = Visibility.Collapsed;
        }

        _countdownTimer.Tick += OnCountdownTick;
        ApplySwitches();
        ApplyFullScreen();
    }

    public event EventHandler<PromptPlaybackStateChangedEventArgs>? PlaybackStateChanged;
    public event EventHandler<PromptPositionChangedEventArgs>? PositionChanged;
    public event EventHandler<PromptSpeedChangedEventArgs>? SpeedChanged;
    public event EventHandler<PromptStageSettingChangedEventArgs>? StageSettingChanged;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdatePosition();
        if (_countdownSeconds > 0)
        {
            _countdownLeft = _countdownSeconds;
            CountdownText.Text = _countdownLeft.ToString();
            CountdownText.Visibility = Visibility.Visible;
            TextLayer.Visibility = Visibility.Hidden;
            _countdownTimer.Start();
        }
        else
        {
            Play();
        }
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        _countdownLeft--;
        if (_countdownLeft > 0)
        {
            CountdownText.Text = _countdownLeft.ToString();
        }
        else
        {
            Play();
        }
    }

    private void Play()
    {
        // Play also ends a running countdown, so Space during it starts at once.
        _countdownTimer.Stop();
        CountdownText.Visibility = Visibility.Collapsed;
        TextLayer.Visibility = Visibility.Visible;
        if (_playing)
        {
            return;
        }

        if (_atEnd)
        {
            _atEnd = false;
            _offset = 0;
            _cueIndex = 0;
            _cueElapsed = TimeSpan.Zero;
            ShowCue();
            UpdatePosition();
        }

        _playing = true;
        _lastFrame = _clock.Elapsed;
        CompositionTarget.Rendering += OnRendering;
        PlaybackStateChanged?.Invoke(this, new PromptPlaybackStateChangedEventArgs(true, false));
    }

    private void Stop(bool reachedEnd)
    {
        if (!_playing)
        {
            return;
        }

        _playing = false;
        _atEnd = reachedEnd;
        CompositionTarget.Rendering -= OnRendering;
        PlaybackStateChanged?.Invoke(this, new PromptPlaybackStateChangedEventArgs(false, reachedEnd));
    }

    /// <summary>
    /// Runs once a frame while playing; the time since the last frame drives the movement, so the
    /// pace does not depend on the frame rate.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        TimeSpan now = _clock.Elapsed;
        TimeSpan delta = now - _lastFrame;
        _lastFrame = now;
        if (_wordFocus)
        {
            _cueElapsed += delta;
            // A slow frame can cover more than one short cue.
            while (_playing && _cueElapsed >= CueDuration())
            {
                _cueElapsed -= CueDuration();
                if (_cueIndex >= _tokens.Count - 1)
                {
                    Stop(true);
                }
                else
                {
                    _cueIndex++;
                    ShowCue();
                    UpdatePosition();
                }
            }
        }
        else
        {
            double maximum = MaximumOffset();
            _offset = Math.Min(maximum, _offset + _scrollSpeed * delta.TotalSeconds);
            UpdatePosition();
            if (_offset >= maximum)
            {
                Stop(true);
            }
        }
    }

    private TimeSpan CueDuration()
    {
        return _tokens.Count == 0
            ? TimeSpan.Zero
            : BeatTimingService.GetDuration(_tokens[_cueIndex], _beatsPerMinute);
    }

    private void ShowCue()
    {
        // The text before the ORP letter hugs the centre from the left, the rest from the right.
        string text = _tokens.Count == 0 ? string.Empty : _tokens[_cueIndex].DisplayText;
        int orp = _tokens.Count == 0
            ? 0
            : Math.Clamp(_tokens[_cueIndex].OrpIndex, 0, Math.Max(0, text.Length - 1));
        FocusBefore.Text = text[..orp];
        FocusOrp.Text = orp < text.Length ? text[orp].ToString() : string.Empty;
        FocusAfter.Text = orp < text.Length ? text[(orp + 1)..] : string.Empty;
    }

    /// <summary>
    /// The last line stops on the reading line, so the scroll ends when it has been read.
    /// </summary>
    private double MaximumOffset()
    {
        return Math.Max(0, ScriptText.ActualHeight - _lineHeight);
    }

    private void UpdatePosition()
    {
        if (_wordFocus)
        {
            int last = Math.Max(0, _tokens.Count - 1);
            double progress = last > 0 ? (double)_cueIndex / last : 1;
            PositionChanged?.Invoke(this, new PromptPositionChangedEventArgs(progress, _cueIndex, last));
            return;
        }

        // Offset 0 puts the first line on the reading line at the centre. The offset is clamped
        // only while playing, as the text height lags a width change by one layout pass.
        double maximum = MaximumOffset();
        ScrollTransform.Y = (ScrollCanvas.ActualHeight - _lineHeight) / 2 - _offset;
        double scrolled = maximum > 0 ? Math.Min(1, _offset / maximum) : 1;
        PositionChanged?.Invoke(this, new PromptPositionChangedEventArgs(scrolled, _offset, maximum));
    }

    /// <summary>
    /// Handles both the canvas and the text: a new width rewraps the text, which changes its height.
    /// </summary>
    private void OnScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScriptText.Width = Math.Max(1, ScrollCanvas.ActualWidth * _textWidthPercent / 100);
        System.Windows.Controls.Canvas.SetLeft(ScriptText, (ScrollCanvas.ActualWidth - ScriptText.Width) / 2);
        if (!_wordFocus && IsLoaded)
        {
            UpdatePosition();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Held keys repeat; only the speed keys should act on the repeats.
        if (e.IsRepeat && e.Key is not (Key.Up or Key.Down))
        {
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Space:
                if (_playing) Stop(false); else Play();
                break;
            case Key.Up:
            case Key.Down:
                ChangeSpeed(e.Key == Key.Up ? 1 : -1);
                break;
            case Key.F:
                _fullScreen = !_fullScreen;
                ApplyFullScreen();
                RaiseSetting(PromptStageSetting.FullScreen, _fullScreen);
                break;
            case Key.B:
                _blackout = !_blackout;
                RaiseSetting(PromptStageSetting.Blackout, _blackout);
                break;
            case Key.H:
                _mirrorHorizontal = !_mirrorHorizontal;
                RaiseSetting(PromptStageSetting.MirrorHorizontal, _mirrorHorizontal);
                break;
            case Key.V:
                _mirrorVertical = !_mirrorVertical;
                RaiseSetting(PromptStageSetting.MirrorVertical, _mirrorVertical);
                break;
            case Key.G:
                _focusGuide = !_focusGuide;
                RaiseSetting(PromptStageSetting.FocusGuide, _focusGuide);
                break;
            case Key.Escape:
                Close();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    private void ChangeSpeed(int direction)
    {
        double speed;
        if (_wordFocus)
        {
            int bpm = Math.Clamp(_beatsPerMinute + 20 * direction, 120, 720);
            if (bpm == _beatsPerMinute) return;
            speed = _beatsPerMinute = bpm;
        }
        else
        {
            double pixels = Math.Clamp(_scrollSpeed + 5 * direction, 15, 320);
            if (pixels == _scrollSpeed) return;
            speed = _scrollSpeed = pixels;
        }

        SpeedChanged?.Invoke(this, new PromptSpeedChangedEventArgs(speed));
    }

    private void RaiseSetting(PromptStageSetting setting, bool value)
    {
        ApplySwitches();
        StageSettingChanged?.Invoke(this, new PromptStageSettingChangedEventArgs(setting, value));
    }

    private void ApplySwitches()
    {
        MirrorTransform.ScaleX = _mirrorHorizontal ? -1 : 1;
        MirrorTransform.ScaleY = _mirrorVertical ? -1 : 1;
        FocusGuide.Visibility = _focusGuide ? Visibility.Visible : Visibility.Collapsed;
        // Blackout hides the text and darkens even a light stage background.
        ContentHost.Visibility = _blackout ? Visibility.Hidden : Visibility.Visible;
        Background = _blackout ? Brushes.Black : _background;
    }

    /// <summary>
    /// The normal-state box is centred on the chosen monitor, so maximizing fills that monitor.
    /// </summary>
    private void ApplyFullScreen()
    {
        System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
        System.Windows.Forms.Screen screen = screens.FirstOrDefault(s =>
                string.Equals(s.DeviceName, _monitorName, StringComparison.OrdinalIgnoreCase))
            ?? System.Windows.Forms.Screen.PrimaryScreen
            ?? screens[0];
        System.Drawing.Rectangle area = screen.WorkingArea;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        WindowState = WindowState.Normal;
        WindowStyle = _fullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = _fullScreen ? ResizeMode.NoResize : ResizeMode.CanResize;
        Left = (area.Left + area.Width * 0.1) / dpi.DpiScaleX;
        Top = (area.Top + area.Height * 0.1) / dpi.DpiScaleY;
        Width = area.Width * 0.8 / dpi.DpiScaleX;
        Height = area.Height * 0.8 / dpi.DpiScaleY;
        WindowState = _fullScreen ? WindowState.Maximized : WindowState.Normal;
    }

    private static Brush ParseBrush(string value)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }

    protected override void OnClosed(EventArgs e)
    {
        // CompositionTarget.Rendering is static: a handler left on it would keep this stage alive.
        _countdownTimer.Stop();
        Stop(false);
        base.OnClosed(e);
    }
}
