/*
 * Runs the script editor window. It loads the settings, restores the window box, and tracks one
 * document with its path and an unsaved flag. The document is opened, saved, autosaved every 30
 * seconds or recovered at start through the settings and document services. Before New, Open or
 * Close drops unsaved work, the user is asked about it. Starting prompting opens a stage window
 * from the editor text, and the speed and switch changes it reports are written back into the
 * settings that are saved on close.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MayoPrompt.Models;
using MayoPrompt.Services;
using Microsoft.Win32;

namespace MayoPrompt;

public partial class MainWindow : Window
{
    public static readonly RoutedCommand StartPromptingCommand = new();

    private const string FileFilter = "Scripts (*.mayo;*.rtf;*.txt)|*.mayo;*.rtf;*.txt";
    /// <summary>
    /// Each format has its own entry, while the open filter shows all three extensions together in
    /// one entry.
    /// </summary>
    private const string SaveFilter = "MayoPrompt script (*.mayo)|*.mayo|Rich text (*.rtf)|*.rtf|Plain text (*.txt)|*.txt";

    private readonly SettingsService _settingsService = new(App.ProfileDirectoryOverride);
    private readonly DocumentService _documentService = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// The timer fires every 30 seconds for the whole life of the window, but Autosave writes only
    /// while there are unsaved changes.
    /// </summary>
    private readonly DispatcherTimer _autosaveTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private PromptDocumentData _document = new();
    private string? _currentPath;
    private string? _startupPath;
    private bool _isDirty;
    /// <summary>
    /// This is set while ShowDocument fills the editor, so that the TextChanged events raised by
    /// loading do not mark the document as changed.
    /// </summary>
    private bool _showingDocument;
    /// <summary>
    /// This lets the Close queued at the end of OnClosing pass through the handler on the second
    /// pass.
    /// </summary>
    private bool _closeConfirmed;
    private PromptStageWindow? _stage;
    /// <summary>
    /// This holds the last playback label so that position updates can add the read share after it.
    /// </summary>
    private string _promptState = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        // The empty first entry matches no device name, so the stage falls back to the primary
        // screen for it.
        MonitorBox.ItemsSource = System.Windows.Forms.Screen.AllScreens
            .Select(static screen => screen.DeviceName)
            .Prepend(string.Empty)
            .ToList();
        Preferences.DataContext = _settings;

        Width = _settings.MainWindowWidth;
        Height = _settings.MainWindowHeight;
        // A saved position is used only when both coordinates are present; otherwise the window is
        // centred.
        if (_settings.MainWindowLeft is { } left && _settings.MainWindowTop is { } top)
        {
            Left = left;
            Top = top;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Width and Height set above stay the restore size while the window is maximized.
        if (_settings.MainWindowMaximized) WindowState = WindowState.Maximized;

        _autosaveTimer.Tick += (_, _) => Autosave();
        _autosaveTimer.Start();
        UpdateTitle();
    }

    public void QueueStartupPath(string path)
    {
        _startupPath = path;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateReadingStatus();
        // A path given at startup wins over session restore, and the method returns even when that
        // path is refused.
        if (_startupPath is not null)
        {
            if (DocumentService.IsSupportedLocalPath(_startupPath))
            {
                await OpenPathAsync(_startupPath);
            }
            else
            {
                ShowError($"MayoPrompt can open only local .mayo, .rtf and .txt scripts, so \"{_startupPath}\" was not opened.");
            }
            return;
        }

        if (!_settings.RestoreLastSession) return;
        PromptDocumentData? autosave = _settingsService.LoadAutosave();
        // An autosave older than IgnoreAutosaveBeforeUtc is a copy that ClearAutosave could not
        // delete, so it is skipped.
        if (autosave is not null && autosave.ModifiedUtc >= _settings.IgnoreAutosaveBeforeUtc)
        {
            // Recovered work has no file of its own yet, so it stays unsaved until the user saves it.
            ShowDocument(autosave, path: null, isDirty: true);
        }
        else if (File.Exists(_settings.LastFilePath))
        {
            // File.Exists is false for a null or missing path, so a failed lookup simply leaves
            // the empty document in place.
            await OpenPathAsync(_settings.LastFilePath);
        }
    }

    private async void OnNew(object sender, ExecutedRoutedEventArgs e)
    {
        if (!await ConfirmDiscardAsync()) return;
        ShowDocument(new PromptDocumentData(), path: null, isDirty: false);
        // The old work was either saved or declined by the user, so any autosave copy of it is
        // removed.
        ClearAutosave();
    }

    private async void OnOpen(object sender, ExecutedRoutedEventArgs e)
    {
        if (!await ConfirmDiscardAsync()) return;
        var dialog = new OpenFileDialog { Filter = FileFilter };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenPathAsync(dialog.FileName);
        }
    }

    private async void OnSave(object sender, ExecutedRoutedEventArgs e)
    {
        await SaveAsync(saveAs: false);
    }

    private async void OnSaveAs(object sender, ExecutedRoutedEventArgs e)
    {
        await SaveAsync(saveAs: true);
    }

    /// <summary>
    /// LastFilePath changes only after a successful load. On the listed errors the current document
    /// stays shown and the error is logged and reported.
    /// </summary>
    private async Task OpenPathAsync(string path)
    {
        try
        {
            PromptDocumentData document = await _documentService.LoadAsync(path);
            ShowDocument(document, path, isDirty: false);
            _settings.LastFilePath = path;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            CrashLogger.Log("A script could not be opened", ex);
            ShowError($"\"{path}\" could not be opened: {ex.Message}");
        }
    }

    /// <summary>
    /// The result is true only when the file was written, so that ConfirmDiscardAsync treats a
    /// cancelled dialog or a failed write as a reason to stop.
    /// </summary>
    private async Task<bool> SaveAsync(bool saveAs)
    {
        string? path = _currentPath;
        if (saveAs || path is null)
        {
            var dialog = new SaveFileDialog { Filter = SaveFilter, FileName = _document.Title };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
            // The title follows the chosen file name before the save, so the saved document
            // carries it; for example, "C:\Talks\Intro.mayo" gives "Intro".
            _document.Title = Path.GetFileNameWithoutExtension(path);
        }

        try
        {
            await _documentService.SaveAsync(path, CaptureDocument());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            CrashLogger.Log("A script could not be saved", ex);
            ShowError($"\"{path}\" could not be saved: {ex.Message}");
            return false;
        }

        // Path, dirty flag and title change only after the write succeeded.
        _currentPath = path;
        _settings.LastFilePath = path;
        _isDirty = false;
        UpdateTitle();
        ClearAutosave();
        return true;
    }

    /// <summary>
    /// Asks before unsaved changes are dropped; true when the caller may go on.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        if (!_isDirty) return true;
        MessageBoxResult answer = MessageBox.Show(
            this,
            $"Save the changes to \"{_document.Title}\"?",
            "MayoPrompt",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        // Yes saves to the current path, or asks for one if there is none; Cancel and closing the
        // box return false.
        return answer switch
        {
            MessageBoxResult.Yes => await SaveAsync(saveAs: false),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // This is the second pass, queued at the end of the first pass, after the question and
        // saving are done.
        if (_closeConfirmed) return;
        // The question and a save are asynchronous, so this close is cancelled and repeated once
        // they are done.
        e.Cancel = true;
        if (!await ConfirmDiscardAsync()) return;

        // The timer is stopped first so that no tick writes or rewrites the autosave after this
        // decision.
        _autosaveTimer.Stop();
        if (_isDirty)
        {
            // Work the user chose not to save stays in the autosave, to be restored at the next start.
            Autosave();
        }
        else
        {
            ClearAutosave();
        }

        _stage?.Close();
        // When the window is maximized or minimized, RestoreBounds gives the normal-state box,
        // which is what the next start restores.
        Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        _settings.MainWindowMaximized = WindowState == WindowState.Maximized;
        _settings.MainWindowLeft = bounds.Left;
        _settings.MainWindowTop = bounds.Top;
        _settings.MainWindowWidth = bounds.Width;
        _settings.MainWindowHeight = bounds.Height;
        try
        {
            // A failed settings save is reported, but the window still closes.
            _settingsService.Save(_settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLogger.Log("Settings could not be saved", ex);
            ShowError($"Your preferences could not be saved: {ex.Message}");
        }

        _closeConfirmed = true;
        // Close can't be called from inside Closing, so it runs once this handler has returned.
        _ = Dispatcher.BeginInvoke(Close);
    }

    private void Autosave()
    {
        // Failures here are only logged, because this also runs from the timer, where a message
        // box would interrupt typing.
        if (!_isDirty) return;
        try
        {
            _settingsService.SaveAutosave(CaptureDocument());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLogger.Log("The autosave could not be written", ex);
        }
    }

    private void ClearAutosave()
    {
        bool cleared;
        try
        {
            cleared = _settingsService.ClearAutosave();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLogger.Log("The autosave could not be cleared", ex);
            cleared = false;
        }

        // A copy that could not be deleted must not come back as unsaved work at the next start.
        if (!cleared) _settings.IgnoreAutosaveBeforeUtc = DateTimeOffset.UtcNow;
    }

    private void ShowDocument(PromptDocumentData document, string? path, bool isDirty)
    {
        _showingDocument = true;
        var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);
        // An empty Rtf string means the document has only plain text, which is loaded as it is.
        if (document.Rtf.Length > 0)
        {
            // Latin1 maps each character 0 to 255 to one byte, which matches the GetString call in
            // CaptureDocument, so RTF text passes through both ways unchanged.
            using var stream = new MemoryStream(Encoding.Latin1.GetBytes(document.Rtf));
            range.Load(stream, DataFormats.Rtf);
        }
        else
        {
            range.Text = document.PlainText;
        }
        _showingDocument = false;

        _document = document;
        _currentPath = path;
        // The caller decides the dirty flag: recovered autosaves arrive dirty, opened files and
        // new documents clean.
        _isDirty = isDirty;
        UpdateTitle();
        UpdateReadingStatus();
    }

    /// <summary>
    /// Takes the editor's content into the current document before it is saved or autosaved. Only
    /// the Rtf is taken: both services' NormalizeForEditor sets PlainText from it.
    /// </summary>
    private PromptDocumentData CaptureDocument()
    {
        var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.Rtf);
        _document.Rtf = Encoding.Latin1.GetString(stream.ToArray());
        // The time stamp is what OnLoaded compares with IgnoreAutosaveBeforeUtc.
        _document.ModifiedUtc = DateTimeOffset.UtcNow;
        return _document;
    }

    private string EditorText()
    {
        string text = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd).Text;
        // The editor ends every paragraph, the last one included, with CRLF; scripts join lines
        // with LF and end without a break.
        text = text.Replace("\r\n", "\n");
        // For example, "Hi\r\nthere\r\n" becomes "Hi\nthere".
        return text.EndsWith('\n') ? text[..^1] : text;
    }

    private void OnEditorTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only the first change after a load or save updates the title.
        if (!_showingDocument && !_isDirty)
        {
            _isDirty = true;
            UpdateTitle();
        }
        UpdateReadingStatus();
    }

    private void OnReadingSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider is created before the editor, and its range can move its value meanwhile.
        if (Editor is not null) UpdateReadingStatus();
    }

    private void UpdateTitle()
    {
        Title = (_isDirty ? "* " : string.Empty) + _document.Title + " - MayoPrompt";
    }

    private void UpdateReadingStatus()
    {
        int words = EditorText().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        // The slider is read because this runs before its binding has updated the settings.
        int wordsPerMinute = Math.Max(1, (int)ReadingSpeed.Value);
        TimeSpan readingTime = TimeSpan.FromMinutes((double)words / wordsPerMinute);
        // For example, 200 words at 150 words a minute is 1.333 minutes, shown as "1:20".
        ReadingStatus.Text = $"{words} words, {(int)readingTime.TotalMinutes}:{readingTime.Seconds:00} at {wordsPerMinute} words a minute";
    }

    private void OnStartPrompting(object sender, ExecutedRoutedEventArgs e)
    {
        // Normalize runs before the stage reads the settings, and the controls are rebound because
        // it may have changed values.
        _settings.Normalize();
        RefreshPreferences();
        _stage?.Close();

        // The mode is captured so that later speed changes go to the setting this stage uses, even
        // if the preference is switched while it runs.
        string mode = _settings.PresentationMode;
        var stage = new PromptStageWindow(EditorText(), _settings) { Owner = this };
        // The label is stored so that PositionChanged can show it with the share read, as a whole
        // percentage.
        stage.PlaybackStateChanged += (_, args) => PromptStatus.Text = _promptState =
            args.IsPlaying ? "Prompting" : args.ReachedEnd ? "Prompting finished" : "Prompting paused";
        stage.PositionChanged += (_, args) => PromptStatus.Text = $"{_promptState}, {args.Progress:P0} read";
        stage.SpeedChanged += (_, args) =>
        {
            if (mode == AppSettings.PresentationModeWordFocus)
            {
                // Word-focus speed arrives as a double but is stored as whole beats per minute.
                _settings.FocusBeatsPerMinute = (int)Math.Round(args.Speed);
            }
            else
            {
                _settings.ScrollSpeed = args.Speed;
            }
            RefreshPreferences();
        };
        stage.StageSettingChanged += OnStageSettingChanged;
        stage.Closed += (_, _) =>
        {
            _stage = null;
            PromptStatus.Text = string.Empty;
        };
        // Keeping the stage lets a new start or closing this window close it.
        _stage = stage;
        stage.Show();
    }

    private void OnStageSettingChanged(object? sender, PromptStageSettingChangedEventArgs e)
    {
        // Blackout is left out: it lasts for that stage only.
        switch (e.Setting)
        {
            case PromptStageSetting.FullScreen: _settings.FullScreen = e.Value; break;
            case PromptStageSetting.MirrorHorizontal: _settings.MirrorHorizontal = e.Value; break;
            case PromptStageSetting.MirrorVertical: _settings.MirrorVertical = e.Value; break;
            case PromptStageSetting.FocusGuide: _settings.ShowFocusGuide = e.Value; break;
        }
        // The write-back above changes the settings object directly, so the controls have to be
        // rebound to show it.
        RefreshPreferences();
    }

    /// <summary>
    /// AppSettings raises no change notifications, so the controls are bound again after code
    /// changes a setting.
    /// </summary>
    private void RefreshPreferences()
    {
        // Assigning the same instance again is not a change, so clearing the context first is what
        // makes the bindings read the values anew.
        Preferences.DataContext = null;
        Preferences.DataContext = _settings;
    }

    private void ShowError(string message)
    {
        // The warning box is owned by this window, so it stays on top of it and blocks it until
        // dismissed.
        MessageBox.Show(this, message, "MayoPrompt", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
