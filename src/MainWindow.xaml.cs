/*
 * Main window of a WPF note editor. The constructor loads the saved EditorSession, creates the
 * localization, translation, auth, markdown, diff and vault services, the three dispatcher timers
 * and the speech synthesizer, then fills the palette, template and font lists and wires the
 * keyboard commands. Only after that does it refresh the vault, apply focus mode, restore the last
 * selection and render settings. _session is the shared state: the constructor reads from it, and
 * ApplyLanguage writes the chosen language back and saves it. _isInitializing stays true until the
 * last constructor line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using NotDefteri.Controls;
using NotDefteri.Models;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The slider shows a display size while EditorTextBox uses an actual size, and the Map
        /// helpers convert between the two; these limits are display values.
        /// </summary>
        private const double DefaultEditorFontSize = 12d;
        private const double MinimumEditorFontSize = 12d;
        private const double MaximumEditorFontSize = 22d;
        private const double EditorFontVisualOffset = 10d;
        private const double WeeklyPlannerDefaultFontSize = 12d;
        private const double WeeklyPlannerMinimumFontSize = 12d;
        private const double WeeklyPlannerMaximumFontSize = 30d;
        private const double WeeklyPlannerFontVisualOffset = 7d;
        private const string GoldThemeCode = "gold";
        private const string LightThemeCode = "light";
        private const string DarkThemeCode = "dark";
        /// <summary>
        /// Same bit pattern as the Win32 INVALID_FILE_ATTRIBUTES value (all bits set), which
        /// GetFileAttributes returns on failure.
        /// </summary>
        private const FileAttributes InvalidFileAttributes = (FileAttributes)(-1);
        /// <summary>
        /// Matches INVALID_HANDLE_VALUE, which FindFirstFile returns when no file matches or the
        /// call fails.
        /// </summary>
        private static readonly IntPtr InvalidFindHandle = new IntPtr(-1);

        private readonly MarkdownService _markdownService;
        private readonly DiffService _diffService;
        private readonly LocalizationService _localizationService;
        private readonly TranslationService _translationService;
        private readonly AuthService _authService;
        private readonly VaultService _vaultService;
        private readonly EditorSession _session;
        private readonly DispatcherTimer _autosaveTimer;
        private readonly DispatcherTimer _linkSuggestionTimer;
        private readonly DispatcherTimer _liveRefreshTimer;
        private readonly List<CommandEntry> _commands;
        private readonly IReadOnlyList<string> _modernFontPresets;
        private readonly SpeechSynthesizer _speechSynthesizer;
        /// <summary>
        /// Voice lookups ignore case, so "tr-TR" and "TR-tr" find the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _sapiSpeechVoiceNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _oneCoreSpeechVoices = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _oneCoreSpeechVoiceNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached translations use ordinal, case-sensitive keys, so texts that differ only in case
        /// are stored separately.
        /// </summary>
        private readonly Dictionary<string, string> _translationMemory = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Custom undo/redo history that backs the Undo and Redo command bindings below; their
        /// CanExecute depends only on these stack counts.
        /// </summary>
        private readonly Stack<EditorHistoryState> _editorUndoStack = new();
        private readonly Stack<EditorHistoryState> _editorRedoStack = new();
        private readonly bool _hasTurkishVoice;
        private readonly string _selectedVoiceName;
        private dynamic? _oneCoreSpeechVoice;
        private bool _useOneCoreSpeechVoice;
        private ObservableCollection<VaultItem> _vaultItems;
        private VaultItem? _contextMenuTarget;
        private string _currentNotePath = string.Empty;
        private string _lastOpenedNotePath = string.Empty;
        private string _currentTrashEntryId = string.Empty;
        private DateTime _currentWeeklyPlanWeekStart;
        private string _currentWeeklyPlanPath = string.Empty;
        private bool _isDirty;
        private bool _isRestarting;
        private bool _focusModeEnabled;
        /// <summary>
        /// Starts true and is cleared only at the end of the constructor, so handlers can tell
        /// setup from user changes.
        /// </summary>
        private bool _isInitializing = true;
        private bool _isUpdatingSettingsView;
        private bool _isLoadingEditorContent;
        private bool _isRefreshingLiveView;
        private bool _isRenderingPreview;
        private bool _isOpeningTopicStarterNote;
        private bool _suppressVaultSelectionChanged;
        private string _configuredVaultRootPath = string.Empty;
        private string _lastPreviewHtml = string.Empty;
        private string _pendingTranslationText = string.Empty;
        private int _previewRenderVersion;
        private NoteDocument? _pendingLiveDocument;
        private Point _dragStartPoint;
        private VaultItem? _draggedItem;
        private int _pendingEditorSelectionStart;
        private int _pendingEditorSelectionLength;
        private TextPointer? _pendingWeeklySelectionStart;
        private TextPointer? _pendingWeeklySelectionEnd;
        private bool _isApplyingEditorHistory;
        private EditorActionKind _lastEditorActionKind;
        private WorkspaceViewMode _workspaceViewMode;
        private double _speechRateSliderValue = 50d;

        /// <summary>
        /// CharSet.Unicode binds to the wide-character entry point, and SetLastError lets
        /// Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Every handle from FindFirstFile other than InvalidFindHandle must be released here.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern FileAttributes GetFileAttributes(string lpFileName);

        public MainWindow()
        {
            // A null result from SessionStorage.Load falls back to default session values.
            _session = SessionStorage.Load() ?? new EditorSession();
            // Created before InitializeComponent and before ApplyLanguage, which both reads and
            // updates it.
            _localizationService = new LocalizationService();

            InitializeComponent();

            _autosaveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _autosaveTimer.Tick += AutosaveTimer_Tick;

            _linkSuggestionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            _linkSuggestionTimer.Tick += LinkSuggestionTimer_Tick;

            _liveRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            _liveRefreshTimer.Tick += LiveRefreshTimer_Tick;

            // _currentNotePath is still empty and the view mode is still Note, so the branch that
            // loads a note through _vaultService (not yet assigned) is not reached; announceChange
            // is false, so no status message appears at startup.
            ApplyLanguage(_session.LanguageCode, false);
            ApplyTheme(_session.ThemeCode, false);

            _translationService = new TranslationService();
            _authService = new AuthService();

            _markdownService = new MarkdownService();
            _diffService = new DiffService();
            _speechSynthesizer = new SpeechSynthesizer();
            _speechSynthesizer.SetOutputToDefaultAudioDevice();
            (_hasTurkishVoice, _selectedVoiceName) = ConfigureSpeechSynthesizer();
            _speechSynthesizer.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;

            // A blank saved path falls back to a fixed folder under the user's Personal
            // (Documents) folder.
            var vaultRootPath = string.IsNullOrWhiteSpace(_session.VaultRootPath)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zova Notlar")
                : _session.VaultRootPath;

            _configuredVaultRootPath = vaultRootPath;

            _vaultService = new VaultService(vaultRootPath, _markdownService);
            // Runs before GetTemplates and RefreshVault, which read from the vault.
            _vaultService.EnsureVault();

            _commands = BuildCommandEntries();
            CommandPaletteListBox.ItemsSource = _commands;
            TemplateComboBox.ItemsSource = _vaultService.GetTemplates();
            // Selects the first template, assuming GetTemplates returned at least one.
            TemplateComboBox.SelectedIndex = 0;
            _modernFontPresets = BuildModernFontPresets();
            EditorFontPresetItemsControl.ItemsSource = _modernFontPresets;
            SettingsEditorFontComboBox.ItemsSource = _modernFontPresets;
            WeeklyPlannerFontPresetItemsControl.ItemsSource = _modernFontPresets;
            InitializeWeeklyPlannerEditors();

            // A stored size of zero or less counts as unset, so display size 12 is mapped to its
            // actual size. Either value is normalized, then the slider gets the display form and
            // the editor gets the actual form.
            var normalizedEditorFontSize = NormalizeEditorFontActualSize(
                _session.FontSize <= 0 ? MapEditorFontDisplaySizeToActual(DefaultEditorFontSize) : _session.FontSize);
            EditorFontSlider.Value = MapEditorFontActualSizeToDisplay(normalizedEditorFontSize);
            EditorTextBox.FontSize = normalizedEditorFontSize;
            UpdateEditorFontSizeText();
            UpdateAlignmentCycleButton();
            ApplyEditorFontFamily(_session.EditorFontFamily);
            _speechRateSliderValue = NormalizeSpeechRateSliderValue(_session.SpeechRate);
            LivePreviewCheckBox.IsChecked = _session.PreviewVisible;
            _focusModeEnabled = _session.FocusModeEnabled;
            ApplyAutosaveInterval();
            ApplySpeechRate();
            VaultLocationTextBlock.Text = _vaultService.RootPath;

            // Routes Ctrl+S to an explicit save and Ctrl+N to a new note from the selected
            // template.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, (_, _) => SaveCurrentNote(true)));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.New, (_, _) => CreateNoteFromTemplate()));
            // Undo and Redo use the window's own stacks, not the TextBox's built-in history.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (_, _) => UndoEditorChange(), (_, e) =>
            {
                e.CanExecute = _editorUndoStack.Count > 0;
            }));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (_, _) => RedoEditorChange(), (_, e) =>
            {
                e.CanExecute = _editorRedoStack.Count > 0;
            }));
            CommandBindings.Add(new CommandBinding(NavigationCommands.Search, (_, _) => OpenCommandPalette()));
            CommandBindings.Add(new CommandBinding(NavigationCommands.Refresh, (_, _) => RefreshWorkspaceView()));

            // Fills the vault tree before RestoreSessionSelection tries to select the note from
            // the last session.
            RefreshVault();
            ApplyFocusMode();
            RestoreSessionSelection();
            UpdateSettingsView();
            _isInitializing = false;
        }

        /// <summary>
        /// Returns the stored session, or a new default one when SessionStorage.Load yields null.
        /// </summary>
        private static EditorSession LoadSessionOrDefault()
        {
            return SessionStorage.Load() ?? new EditorSession();
        }

        private string T(string key)
        {
            return _localizationService.Get(key);
        }

        private string Tf(string key, params object[] args)
        {
            return _localizationService.Format(key, args);
        }

        /// <summary>
        /// Picks one of the inline strings by current language: "en" returns en, "az" returns az,
        /// or tr when az is null, and any other code returns tr. For example, L("Kaydet", "Save")
        /// under "az" returns "Kaydet".
        /// </summary>
        private string L(string tr, string en, string? az = null)
        {
            if (_localizationService.CurrentLanguageCode == "en")
            {
                return en;
            }

            if (_localizationService.CurrentLanguageCode == "az")
            {
                return az ?? tr;
            }

            return tr;
        }

        private void ApplyLanguage(string languageCode, bool announceChange)
        {
            _localizationService.SetLanguage(languageCode);
            // Stores the code the service settled on, not the requested one, so the saved session
            // matches the active language.
            _session.LanguageCode = _localizationService.CurrentLanguageCode;

            // Both cultures are set so that number and date formatting and UI resource lookups
            // follow the chosen language.
            CultureInfo.CurrentCulture = _localizationService.GetCulture();
            CultureInfo.CurrentUICulture = _localizationService.GetCulture();

            ApplyLocalizedStaticText();
            UpdateWindowTitle();

            // Re-renders whatever is on screen in the new language. In note mode the current note
            // is reloaded from disk to rebuild the side panels. If its file no longer exists,
            // nothing is reloaded.
            if (_workspaceViewMode == WorkspaceViewMode.Trash)
            {
                RenderTrashView();
            }
            else if (_workspaceViewMode == WorkspaceViewMode.Settings)
            {
                RenderSettingsView();
            }
            else if (string.IsNullOrWhiteSpace(_currentNotePath))
            {
                ClearEditorState();
            }
            else if (File.Exists(_currentNotePath))
            {
                var document = _vaultService.LoadNote(_currentNotePath);
                UpdateSecondaryPanels(document);
            }

            UpdateWeeklyPlannerWeekLabel();
            if (announceChange)
            {
                StatusTextBlock.Text = Tf("LanguageChanged", GetSelectedLanguageDisplayName());
            }

            // Persists the language change even when the language was applied during startup.
            SaveSession();
        }
    }

    /// <summary>
    /// Which main area is shown; Note is the default value of the _workspaceViewMode field.
    /// </summary>
    public enum WorkspaceViewMode
    {
        Note,
        Trash,
        Settings
    }

    /// <summary>
    /// Kind of the last editor edit, kept in _lastEditorActionKind; None is its starting value.
    /// </summary>
    public enum EditorActionKind
    {
        None,
        Typing,
        Deleting,
        TextTransform,
        Alignment
    }

    /// <summary>
    /// One undo or redo step of the editor: its text, markup, selection, caret and alignment.
    /// </summary>
    public class EditorHistoryState
    {
        public string Text { get; set; } = string.Empty;
        public string MarkupText { get; set; } = string.Empty;
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public int CaretIndex { get; set; }
        public TextAlignment Alignment { get; set; }
    }

    /// <summary>
    /// One entry in the command palette list, which is bound to _commands.
    /// </summary>
    public class CommandEntry
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// The voice chosen for a text: a SAPI voice by name, or a OneCore COM voice object.
    /// </summary>
    public class SpeechVoiceSelection
    {
        public bool IsAvailable { get; set; }
        public bool UseOneCore { get; set; }
        public object? OneCoreVoice { get; set; }
        public string VoiceName { get; set; } = string.Empty;
        public string LanguageCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Counts and total size used to describe the vault's contents; TotalBytes is a long so that
    /// large vaults do not overflow.
    /// </summary>
    public class VaultInsights
    {
        public int NoteCount { get; set; }
        public int WeeklyPlanCount { get; set; }
        public int TopicCount { get; set; }
        public int TrashCount { get; set; }
        public int VersionCount { get; set; }
        public long TotalBytes { get; set; }
    }
}
