/*
 * Handles the vault tree and the settings page in the main window: deleting and moving notes and
 * topics, finding and selecting tree items, showing an open note's headings, and building the
 * settings view from session and service state. Tree actions resolve a VaultItem from the mouse
 * source or the current action target. They then call the vault service, refresh the tree and keep
 * _currentNotePath pointing at the file the editor shows. The suppression flags
 * _suppressVaultSelectionChanged and _isUpdatingSettingsView are raised while code changes the
 * selection or settings controls, and are always lowered in a finally block. Closing the window
 * and opening settings both save unsaved edits before the editor state is torn down or cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Speech.Synthesis;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using NotDefteri.Models;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        // ── Not Silme ─────────────────────────────────────────
        private void DeleteSelectedItem()
        {
            // The target comes from ResolveActionTarget, which may be a right-clicked topic or the
            // current selection; with no target, nothing is deleted and only the status line
            // changes.
            var target = ResolveActionTarget();
            if (target == null)
            {
                StatusTextBlock.Text = T("DeleteSelectFirst");
                return;
            }

            // The type label and name are taken before the item moves to trash, because the status
            // message at the end still needs them once the item has left the tree.
            var typeLabel = target.IsFolder ? T("DeleteTopicType") : T("DeleteNoteType");
            var name = target.Name;

            // Any answer other than Yes, including closing the box, cancels the delete with
            // nothing changed.
            if (MessageBox.Show(Tf("DeleteConfirm", name, typeLabel),
                    T("DeleteConfirmTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Aktif not (ya da onunla çöpe giden bir alt notu) silinecekse temizle
            if (!target.IsFolder &&
                (string.Equals(_currentNotePath, target.FullPath,
                    StringComparison.OrdinalIgnoreCase) ||
                 IsCurrentNoteInsideFolder(Path.ChangeExtension(target.FullPath, null))))
            {
                // Autosave is stopped before the path is cleared, so no save runs against a note
                // that is on its way to trash. For a note, the check also covers the folder named
                // like the note without its extension, e.g. Notes\Plan.md covers an open
                // Notes\Plan\Step.md.
                AutosaveStop();
                // With the path empty and the editor cleared, the editor no longer shows or writes
                // the deleted file.
                _currentNotePath = string.Empty;
                ClearEditorState();
            }
            // Eğer klasör silinecekse ve aktif not bu klasörün içindeyse temizle
            else if (target.IsFolder &&
                     !string.IsNullOrWhiteSpace(_currentNotePath) &&
                     (_currentNotePath.StartsWith(target.FullPath + Path.DirectorySeparatorChar,
                          StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(_currentNotePath, target.FullPath,
                          StringComparison.OrdinalIgnoreCase)))
            {
                // Folder case: the trailing separator in the prefix check keeps Notes\Work from
                // matching an open note in Notes\Workshop.
                AutosaveStop();
                _currentNotePath = string.Empty;
                ClearEditorState();
            }

            // The item is moved to trash, not deleted, and the tree is rebuilt from disk
            // afterwards, so it reflects the new state.
            _vaultService.MoveItemToTrash(target.FullPath);
            RefreshVault();
            // The session is saved after the editor may have been cleared, so a deleted note is
            // not stored as the one to reopen.
            SaveSession();
            // The right-click target is dropped so a later action does not reuse the item that was
            // just deleted.
            _contextMenuTarget = null;
            StatusTextBlock.Text = target.IsFolder
                ? Tf("DeleteTopicDone", name)
                : Tf("DeleteNoteDone", name);
        }


        // ── Text dialog ───────────────────────────────────────
        private string PromptForName(string title, string message, string initialValue)
        {
            // A null initial value becomes empty so the dialog always gets a string; Owner keeps
            // the modal dialog tied to this window.
            var dialog = new PromptDialog(title, message, initialValue ?? string.Empty)
            {
                Owner = this
            };

            // Cancel and an empty entry both return an empty string, so callers treat either one
            // as "no name given".
            return dialog.ShowDialog() == true
                ? dialog.ResponseText
                : string.Empty;
        }

        // ── TreeView yol yardımcıları ─────────────────────────
        private void UpdateCurrentNotePathForMovedFolder(string oldFolder, string newFolder)
        {
            // No open note means there is no path to rewrite.
            if (string.IsNullOrWhiteSpace(_currentNotePath)) return;

            // Only paths equal to the old folder or under it are rewritten; the separator in the
            // prefix keeps C:\V\A from matching C:\V\AB\x.md.
            if (!string.Equals(_currentNotePath, oldFolder, StringComparison.OrdinalIgnoreCase) &&
                !_currentNotePath.StartsWith(oldFolder + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return;

            // Example: old C:\V\A, new C:\V\B, current C:\V\A\sub\x.md gives relative "sub\x.md",
            // so the new path is C:\V\B\sub\x.md.
            var relative = _currentNotePath
                .Substring(oldFolder.Length)
                .TrimStart(Path.DirectorySeparatorChar);

            // If the current path equals the old folder, relative is empty and the result is the
            // new folder itself.
            _currentNotePath = Path.Combine(newFolder, relative);
        }

        /// <summary>
        /// True when the open note is the folder path itself or lies anywhere below it; comparison
        /// ignores case, and an empty path on either side gives false.
        /// </summary>
        private bool IsCurrentNoteInsideFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(_currentNotePath) ||
                string.IsNullOrWhiteSpace(folderPath))
                return false;

            return _currentNotePath.StartsWith(
                       folderPath + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(_currentNotePath, folderPath,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when no item in the tree, headings excluded, has that path.
        /// </summary>
        private void SelectTreeItemByPath(string fullPath)
        {
            var target = FindItemByPath(_vaultItems, fullPath);
            if (target != null)
                SelectTreeItem(target);
        }

        /// <summary>
        /// Selection works through the TreeViewItem container, so an item whose container has not
        /// been generated cannot be selected and the call is silently ignored.
        /// </summary>
        private void SelectTreeItem(VaultItem targetItem)
        {
            var container = GetTreeViewItem(VaultTreeView, targetItem);
            if (container == null) return;

            // The flag is raised while selecting, so the selection change made here can be told
            // apart from a user's click; finally resets it even if Focus throws.
            _suppressVaultSelectionChanged = true;
            try
            {
                container.IsSelected = true;
                container.Focus();
            }
            finally
            {
                _suppressVaultSelectionChanged = false;
            }
        }

        /// <summary>
        /// Searches for an item's container depth-first, starting at one level of the tree and
        /// going down through generated child containers.
        /// </summary>
        private TreeViewItem? GetTreeViewItem(ItemsControl? container, object item)
        {
            if (container == null) return null;

            // A direct hit means the item belongs to this level's ItemContainerGenerator.
            if (container.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                return tvi;

            foreach (var child in container.Items)
            {
                // Children without a generated container are skipped, so items inside collapsed,
                // never-shown branches may not be found.
                if (container.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem childTvi)
                    continue;

                // Each branch the search enters is expanded, so a search leaves visited branches
                // open even when the item is not found there.
                childTvi.IsExpanded = true;
                var found = GetTreeViewItem(childTvi, item);
                if (found != null)
                    return found;
            }

            return null;
        }

        // ── Sürükle-bırak ─────────────────────────────────────
        private void VaultTreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is taken relative to the root, as MouseMove does, so the two
            // positions can be subtracted.
            _dragStartPoint = e.GetPosition(null);

            var clickedItem = ResolveTreeItemFromSource(e.OriginalSource);
            // A press outside any tree item falls back to the selected item as the drag source.
            _draggedItem = clickedItem ?? (VaultTreeView.SelectedItem as VaultItem);

            // Sağ tıklama menüsü için sadece klasörleri set et
            if (clickedItem != null &&
                !clickedItem.IsHeading &&
                !clickedItem.IsTrashItem &&
                clickedItem.IsFolder)
            {
                // Only real topic folders become the context-menu target; notes, headings and
                // trash items leave the earlier target in place.
                _contextMenuTarget = clickedItem;
            }
        }

        private void VaultTreeView_MouseMove(object sender, MouseEventArgs e)
        {
            // Only notes can be dragged: headings and folders return here, as does a move without
            // the left button held.
            if (e.LeftButton != MouseButtonState.Pressed ||
                _draggedItem == null ||
                _draggedItem.IsHeading ||
                _draggedItem.IsFolder)
                return;

            // The drag starts only once the pointer has moved at least the system drag distance on
            // one axis; a smaller move is still treated as a click.
            var moveDiff = e.GetPosition(null) - _dragStartPoint;
            if (Math.Abs(moveDiff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moveDiff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // The VaultItem itself is the drag data, which Drop reads back by type.
            DragDrop.DoDragDrop(VaultTreeView, _draggedItem, DragDropEffects.Move);
        }

        private void VaultTreeView_Drop(object sender, DragEventArgs e)
        {
            // Drops of other data, onto no item, of a folder or heading, or onto the note itself
            // are ignored.
            var source = e.Data.GetData(typeof(VaultItem)) as VaultItem;
            var target = ResolveTreeItemFromSource(e.OriginalSource);

            if (source == null || target == null ||
                source.IsHeading || source.IsFolder ||
                target.IsHeading ||
                string.Equals(source.FullPath, target.FullPath, StringComparison.OrdinalIgnoreCase))
                return;

            // Dropping on a topic moves into it; dropping on a note moves beside it, e.g. a drop
            // on Work\Plan.md targets Work.
            var targetFolder = target.IsFolder
                ? target.FullPath
                : Path.GetDirectoryName(target.FullPath);

            // A drop that would leave the note in its current folder is ignored, so no move or
            // prompt happens.
            if (string.IsNullOrWhiteSpace(targetFolder) ||
                string.Equals(Path.GetDirectoryName(source.FullPath), targetFolder, StringComparison.OrdinalIgnoreCase))
                return;

            // For a note target, the prompt shows the file name without extension.
            var destName = target.IsFolder
                ? target.Name
                : Path.GetFileNameWithoutExtension(target.FullPath);

            // Declining clears the drag source so a later mouse move does not start a drag from a
            // stale item.
            if (MessageBox.Show(
                    $"'{source.Name}' notunu '{destName}' içine taşımak istiyor musun?",
                    "Taşıma Onayı",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                _draggedItem = null;
                return;
            }

            // Pressing on a note opens it, so the dragged note is usually the open one: its edits
            // are saved first, and after the move the editor follows the file, as a rename does.
            var isOpenNote = string.Equals(source.FullPath, _currentNotePath, StringComparison.OrdinalIgnoreCase);
            // If the open note has unsaved edits and saving fails, the move is abandoned and the
            // file stays where it is.
            if (isOpenNote && _isDirty && !SaveCurrentNote(true))
            {
                _draggedItem = null;
                return;
            }

            // The tree is rebuilt after the move so it shows the note under its new folder.
            _vaultService.MoveItem(source.FullPath, targetFolder);
            RefreshVault();
            // The editor reopens the note at the new path only if the old file is gone, i.e. the
            // move took place. saveCurrentFirst is false because the edits were already saved
            // above.
            if (isOpenNote && !File.Exists(source.FullPath))
            {
                // The new path is the target folder plus the note's original file name.
                OpenNote(Path.Combine(targetFolder, Path.GetFileName(source.FullPath)), saveCurrentFirst: false);
            }

            StatusTextBlock.Text = "Hiyerarşide taşındı";
            _draggedItem = null;
        }

        // ── OnClosing ─────────────────────────────────────────
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unsaved edits, and an open plan, are written before the timers and speech are
            // stopped, while the editor state is still in place.
            if (WeeklyPlannerOverlay.Visibility == Visibility.Visible)
                SaveWeeklyPlanner();
            // Saving happens before the timers and speech are stopped, while the editor still
            // holds the note's text.
            if (_isDirty)
                SaveCurrentNote(silent: false);

            // Timers are null-checked because they may never have been created; the synthesizer is
            // disposed unconditionally.
            _linkSuggestionTimer?.Stop();
            _liveRefreshTimer?.Stop();
            StopAllSpeech();
            _speechSynthesizer.Dispose();
            // The OneCore voice is released through COM rather than disposed.
            ReleaseComObject(_oneCoreSpeechVoice);

            // While the app is restarting, the session is not written here.
            if (!_isRestarting)
                SaveSession();

            base.OnClosing(e);
        }

        private void ReleaseComObject(object? comObject)
        {
            // Non-COM objects and null are left alone, as FinalReleaseComObject accepts only COM
            // objects.
            if (comObject == null ||
                !System.Runtime.InteropServices.Marshal.IsComObject(comObject)) return;

            // FinalReleaseComObject drops the runtime wrapper's reference count to zero; any
            // failure is ignored so closing continues.
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObject); }
            catch { }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The same button switches between settings and notes.
            if (_workspaceViewMode == WorkspaceViewMode.Settings)
                ShowNotesView(true);
            else
                ShowSettingsView();
        }

        private void ShowSettingsView()
        {
            // Edits are saved before RenderSettingsView empties the editor and clears the note
            // path; reversing the order would lose them.
            if (_isDirty)
                SaveCurrentNote(silent: false);

            _workspaceViewMode = WorkspaceViewMode.Settings;
            RenderSettingsView();
            StatusTextBlock.Text = T("SettingsStatus");
        }

        private void RenderSettingsView()
        {
            // Clearing the note and trash entry ids detaches the editor from any note, so settings
            // mode never writes into a file.
            _currentNotePath = string.Empty;
            _currentTrashEntryId = string.Empty;
            EditorTextBox.Text = string.Empty;

            // The header text blocks are reused to label the settings page.
            CurrentNoteTitleTextBlock.Text = T("Settings");
            CurrentTagsTextBlock.Text = T("SettingsMeta");
            CurrentNotePathTextBlock.Text = T("SettingsEmpty");

            // The surfaces are switched first; the header, actions, settings content and window
            // title then update from the new mode.
            UpdateWorkspaceSurfaceVisibility();
            UpdateSidebarHeaderTitle();
            UpdatePrimarySidebarAction();
            UpdateHeaderActionButtons();
            UpdateSettingsView();
            UpdateWindowTitle();
        }

        /// <summary>
        /// A null button is ignored; otherwise both the checked state and the label follow the
        /// value.
        /// </summary>
        private void SetSettingsToggleState(ToggleButton? button, bool isEnabled)
        {
            if (button == null) return;

            button.IsChecked = isEnabled;
            // L picks one of the three texts by current language, as elsewhere in this file.
            button.Content = isEnabled
                ? L("Açık", "On", "Açıq")
                : L("Kapalı", "Off", "Bağlı");
        }

        /// <summary>
        /// Each named element is null-checked, so this can run when some of them do not exist yet.
        /// </summary>
        private void UpdateWorkspaceSurfaceVisibility()
        {
            var showSettings = _workspaceViewMode == WorkspaceViewMode.Settings;

            if (EditorToolbarBorder != null)
                EditorToolbarBorder.Visibility = showSettings ? Visibility.Collapsed : Visibility.Visible;
            if (EditorContentBorder != null)
                EditorContentBorder.Visibility = showSettings ? Visibility.Collapsed : Visibility.Visible;
            if (SettingsWorkspaceBorder != null)
                SettingsWorkspaceBorder.Visibility = showSettings ? Visibility.Visible : Visibility.Collapsed;
            // The styles card is only hidden for settings, never shown here.
            if (showSettings && EditorStylesCard != null)
                EditorStylesCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clamps to 1..20 seconds: 0 becomes 1, 35 becomes 20 and 7 stays 7.
        /// </summary>
        private int NormalizeAutosaveIntervalSeconds(int value)
        {
            return Math.Max(1, Math.Min(20, value));
        }

        /// <summary>
        /// The clamped value is written back to the session, so a stored out-of-range value is
        /// corrected as well as applied.
        /// </summary>
        private void ApplyAutosaveInterval()
        {
            int seconds = NormalizeAutosaveIntervalSeconds(_session.AutosaveIntervalSeconds);
            _session.AutosaveIntervalSeconds = seconds;

            // The timer may not exist yet; the session still keeps the value for when it does.
            if (_autosaveTimer != null)
            {
                _autosaveTimer.Interval = TimeSpan.FromSeconds(seconds);
            }
        }

        /// <summary>
        /// Fills every text, toggle and slider of the settings page from the session, localization
        /// and services, in the current language.
        /// </summary>
        private void UpdateSettingsView()
        {
            // Returns early when required parts are still null, such as before the session or
            // localization service exists.
            if (SettingsWorkspaceBorder == null || _session == null || _localizationService == null)
            {
                return;
            }

            // The page is filled only in settings mode or while its border is visible, so calls at
            // other times cost nothing.
            if (_workspaceViewMode != WorkspaceViewMode.Settings &&
                SettingsWorkspaceBorder.Visibility != Visibility.Visible)
            {
                return;
            }

            // The flag is raised while control values are assigned, so code that reads it can tell
            // these assignments from user input.
            _isUpdatingSettingsView = true;
            try
            {
                var selectedTheme = NormalizeThemeCode(_session.ThemeCode);
                var selectedLanguage = _localizationService.CurrentLanguageCode;
                // Values shown are normalized, so the slider never gets a value outside 1..20.
                var autosaveSeconds = NormalizeAutosaveIntervalSeconds(_session.AutosaveIntervalSeconds);
                var editorFontSize = MapEditorFontActualSizeToDisplay(EditorTextBox.FontSize);
                var activeVaultPath = _vaultService?.RootPath ?? string.Empty;
                // With no configured path, the active path stands in, so no pending change is
                // reported.
                var configuredVaultPath = string.IsNullOrWhiteSpace(_configuredVaultRootPath)
                    ? activeVaultPath
                    : _configuredVaultRootPath;
                // A pending change needs both paths and a case-insensitive difference, e.g. active
                // C:\Vault and configured D:\Notes.
                var hasPendingVaultChange = !string.IsNullOrWhiteSpace(activeVaultPath) &&
                    !string.IsNullOrWhiteSpace(configuredVaultPath) &&
                    !string.Equals(activeVaultPath, configuredVaultPath, StringComparison.OrdinalIgnoreCase);
                var version = typeof(MainWindow).Assembly.GetName().Version;
                var selectedVoiceLabel = string.IsNullOrWhiteSpace(_selectedVoiceName)
                    ? L("Windows varsayılan sesi", "Windows default voice", "Windows standart səsi")
                    : _selectedVoiceName;
                // Insights scan the vault on disk each time the page is filled.
                var vaultInsights = GetVaultInsights();

                SettingsHeroTitleTextBlock.Text = L("Ayarlar", "Settings", "Ayarlar");
                SettingsHeroDescriptionTextBlock.Text = L(
                    "Yazım deneyimi, görünüm, konuşma, güvenlik ve kasa yönetimini buradan düzenleyebilirsin.",
                    "Control writing experience, appearance, speech, security, and vault management from here.",
                    "Yazı təcrübəsini, görünüşü, səsi, təhlükəsizliyi və kassa idarəsini buradan idarə et.");
                SettingsVersionTextBlock.Text = "v" + FormatAppVersion(version);
                SettingsThemeSummaryTextBlock.Text = L("Tema: ", "Theme: ", "Tema: ") + GetSelectedThemeDisplayName();
                SettingsLanguageSummaryTextBlock.Text = L("Dil: ", "Language: ", "Dil: ") + GetSelectedLanguageDisplayName();
                // Numbers use the current language's culture, so formats follow the selected
                // language.
                SettingsAutosaveSummaryTextBlock.Text = string.Format(
                    _localizationService.GetCulture(),
                    L("Otomatik kayıt: {0} sn", "Autosave: {0}s", "Avto yaddaş: {0} san"),
                    autosaveSeconds);
                SettingsVaultSummaryTextBlock.Text = hasPendingVaultChange
                    ? L("Kasa: yeniden başlatma bekliyor", "Vault: restart pending", "Kassa: yenidən başlatma gözləyir")
                    : L("Kasa: hazır", "Vault: ready", "Kassa: hazırdır");
                SettingsExperienceSectionTitleTextBlock.Text = L("Deneyim ve Çalışma Alanı", "Experience and Workspace", "Təcrübə və iş sahəsi");
                SettingsExperienceSectionDescriptionTextBlock.Text = L("Görünüm, dil ve genel davranışları yönet.", "Manage appearance, language, and overall behavior.", "Görünüşü, dili və ümumi davranışı idarə et.");
                SettingsThemeTitleTextBlock.Text = L("Tema", "Theme", "Tema");
                SettingsThemeDescriptionTextBlock.Text = L("Arayüz tonunu ve kontrastını belirle.", "Choose the interface tone and contrast.", "İnterfeys tonunu və kontrastını seç.");
                SettingsLanguageTitleTextBlock.Text = L("Dil", "Language", "Dil");
                SettingsLanguageDescriptionTextBlock.Text = L("Uygulamanın dilini anında değiştir.", "Switch the app language instantly.", "Tətbiqin dilini dərhal dəyiş.");
                SettingsFocusModeTitleTextBlock.Text = L("Odak modu", "Focus mode", "Fokus rejimi");
                SettingsFocusModeDescriptionTextBlock.Text = L("Sol gezgini gizleyip dikkat dağıtıcıları azalt.", "Hide the left explorer for a cleaner writing space.", "Daha təmiz yazı sahəsi üçün sol paneli gizlət.");
                SettingsPreviewTitleTextBlock.Text = L("Canlı önizleme", "Live preview", "Canlı önizləmə");
                SettingsPreviewDescriptionTextBlock.Text = L("Yazarken anlık HTML önizlemesini açık tut.", "Keep HTML preview in sync while typing.", "Yazarkən HTML önizləməsini sinxron saxla.");
                SettingsReopenTitleTextBlock.Text = L("Başlangıçta son not", "Reopen last note", "Son qeydi aç");
                SettingsReopenDescriptionTextBlock.Text = L("Uygulama açıldığında son çalıştığın notu geri yükle.", "Restore the last note when the app opens.", "Tətbiq açılanda son qeydi geri yüklə.");
                SettingsAutosaveTitleTextBlock.Text = L("Otomatik kayıt aralığı", "Autosave interval", "Avtomatik yaddaş aralığı");
                SettingsAutosaveDescriptionTextBlock.Text = L("Düzenleme sonrası notların kaç saniyede bir kaydedileceğini belirle.", "Choose how often notes save after edits.", "Düzəlişdən sonra qeydlərin neçə saniyəyə bir saxlanacağını seç.");
                SettingsGoldThemeButton.Content = T("GoldTheme");
                SettingsLightThemeButton.Content = T("LightTheme");
                SettingsDarkThemeButton.Content = T("DarkTheme");
                SettingsTurkishLanguageButton.Content = T("Turkish");
                SettingsEnglishLanguageButton.Content = T("English");
                SettingsAzerbaijaniLanguageButton.Content = T("Azerbaijani");
                // Exactly one theme button is checked, matching the normalized theme code; an
                // unknown code checks none.
                SettingsGoldThemeButton.IsChecked = selectedTheme == GoldThemeCode;
                SettingsLightThemeButton.IsChecked = selectedTheme == LightThemeCode;
                SettingsDarkThemeButton.IsChecked = selectedTheme == DarkThemeCode;
                // Language buttons follow the localization service's language code, not the
                // session.
                SettingsTurkishLanguageButton.IsChecked = selectedLanguage == "tr";
                SettingsEnglishLanguageButton.IsChecked = selectedLanguage == "en";
                SettingsAzerbaijaniLanguageButton.IsChecked = selectedLanguage == "az";
                SetSettingsToggleState(SettingsFocusModeToggleButton, _focusModeEnabled);
                // The live preview toggle mirrors the editor's checkbox instead of a stored
                // setting.
                SetSettingsToggleState(SettingsLivePreviewToggleButton, LivePreviewCheckBox.IsChecked == true);
                SetSettingsToggleState(SettingsReopenLastNoteToggleButton, _session.ReopenLastNoteOnLaunch);
                SettingsAutosaveSlider.Value = autosaveSeconds;
                SettingsAutosaveValueTextBlock.Text = string.Format(_localizationService.GetCulture(), L("{0} sn", "{0}s", "{0} san"), autosaveSeconds);
                SettingsEditorSectionTitleTextBlock.Text = L("Editör ve Tipografi", "Editor and Typography", "Editor və tipoqrafiya");
                SettingsEditorSectionDescriptionTextBlock.Text = L("Yazı boyutu, stil ve okuma konforunu ince ayarla.", "Fine-tune text size, style, and reading comfort.", "Yazı ölçüsünü, stili və oxuma rahatlığını incə ayarla.");
                SettingsFontSizeTitleTextBlock.Text = L("Editör boyutu", "Editor size", "Editor ölçüsü");
                SettingsFontSizeDescriptionTextBlock.Text = L("Ana not editöründeki metin boyutunu değiştir.", "Adjust the primary note editor text size.", "Əsas qeyd redaktorunun mətn ölçüsünü dəyiş.");
                SettingsFontFamilyTitleTextBlock.Text = L("Editör yazı stili", "Editor font", "Editor şrifti");
                SettingsFontFamilyDescriptionTextBlock.Text = L("Notlarını yazarken kullanılacak temel fontu seç.", "Choose the base font for note writing.", "Qeydlər üçün əsas şrifti seç.");
                SettingsFontPreviewTitleTextBlock.Text = L("Canlı önizleme satırı", "Live preview line", "Canlı önizləmə sətiri");
                SettingsFontPreviewDescriptionTextBlock.Text = L("Seçtiğin font burada görünecek.", "The selected font appears here.", "Seçdiyin şrift burada görünəcək.");
                SettingsEditorFontPreviewTextBlock.Text = L("Zova ile yazmak akıcı, net ve düzenli hissettirir.", "Writing in Zova feels clear, calm, and organized.", "Zova ilə yazmaq aydın, sakit və nizamlı hiss etdirir.");
                // The slider shows the mapped display size, not the editor's actual font size.
                SettingsEditorFontSlider.Value = editorFontSize;
                // The label rounds the display size, e.g. 14.6 shows as 15, with invariant digits.
                SettingsEditorFontSizeValueTextBlock.Text = ((int)Math.Round(editorFontSize)).ToString(CultureInfo.InvariantCulture);
                SettingsEditorFontPreviewTextBlock.FontFamily = EditorTextBox.FontFamily;
                // The preview uses the editor font, two points larger than the editor's actual
                // size.
                SettingsEditorFontPreviewTextBlock.FontSize = EditorTextBox.FontSize + 2;
                // The combo box selects by font family name; a name not in its list leaves nothing
                // selected.
                SettingsEditorFontComboBox.SelectedItem = EditorTextBox.FontFamily?.Source;
                SettingsVoiceSectionTitleTextBlock.Text = L("Ses ve Okuma", "Speech and Reading", "Səs və oxu");
                SettingsVoiceSectionDescriptionTextBlock.Text = L("Okuma hızını, ses kullanılabilirliğini ve hızlı test akışını yönet.", "Control reading speed, voice availability, and quick testing.", "Oxu sürətini, səs vəziyyətini və sürətli testi idarə et.");
                SettingsSpeechRateTitleTextBlock.Text = L("Ses hızı", "Speech speed", "Səs sürəti");
                SettingsSpeechRateDescriptionTextBlock.Text = L("Metin seslendirmede kullanılacak hızı ayarla.", "Set the playback speed for spoken text.", "Səsləndirmə sürətini ayarla.");
                SettingsVoiceStatusTitleTextBlock.Text = L("Ses durumu", "Voice status", "Səs vəziyyəti");
                SettingsVoiceStatusDescriptionTextBlock.Text = L("Windows üzerinde kullanılabilir konuşma sesini kontrol et.", "Check which Windows voice is available.", "Windows üzərində mövcud danışıq səsini yoxla.");
                SettingsSpeechRateSlider.Value = NormalizeSpeechRateSliderValue(_speechRateSliderValue);
                SettingsSpeechRateValueTextBlock.Text = GetSpeechRateDisplayText();
                // The voice status reports the chosen voice and speed only when a Turkish voice
                // exists; otherwise it shows how to install one.
                SettingsVoiceStatusTextBlock.Text = _hasTurkishVoice
                    ? string.Format(_localizationService.GetCulture(),
                        L("Hazır ses: {0}\nÇalma hızı: {1}", "Ready voice: {0}\nPlayback speed: {1}", "Hazır səs: {0}\nOxu sürəti: {1}"),
                        selectedVoiceLabel,
                        GetSpeechRateDisplayText())
                    : L("Türkçe bir Windows sesi bulunamadı. Windows Dil ayarlarından Türkçe konuşma paketini yükleyebilirsin.", "No Turkish Windows voice was found. You can install a Turkish speech package from Windows language settings.", "Türkcə Windows səsi tapılmadı. Windows dil ayarlarından türkcə danışıq paketini quraşdıra bilərsən.");
                SettingsVoiceTestButton.Content = L("Örnek sesi oynat", "Play sample", "Nümunəni səsləndir");
                SettingsVoiceStopButton.Content = L("Sesi durdur", "Stop voice", "Səsi dayandır");
                // The sample can only be played when a Turkish voice is available.
                SettingsVoiceTestButton.IsEnabled = _hasTurkishVoice;
                SettingsVaultSectionTitleTextBlock.Text = L("Kasa, Güvenlik ve Bakım", "Vault, Security, and Maintenance", "Kassa, təhlükəsizlik və baxım");
                SettingsVaultSectionDescriptionTextBlock.Text = L("Depolama konumu, parola koruması ve bakım adımlarını tek yerde yönet.", "Manage storage location, password protection, and maintenance actions in one place.", "Saxlama yeri, parol qoruması və baxım addımlarını tək yerdən idarə et.");
                SettingsVaultPanelTitleTextBlock.Text = L("Kasa", "Vault", "Kassa");
                SettingsVaultPanelDescriptionTextBlock.Text = L("Aktif klasörü, sonraki açılış için planlanan yolu ve içerik özetini gör.", "See the active folder, next-launch path, and workspace summary.", "Aktiv qovluğu, növbəti açılış yolunu və iş sahəsi xülasəsini gör.");
                SettingsActiveVaultPathTitleTextBlock.Text = L("Aktif yol", "Active path", "Aktiv yol");
                // The title changes to "next launch" only when a pending vault change exists.
                SettingsConfiguredVaultPathTitleTextBlock.Text = hasPendingVaultChange
                    ? L("Sonraki açılış yolu", "Next launch path", "Növbəti açılış yolu")
                    : L("Kayıtlı yol", "Saved path", "Saxlanmış yol");
                SettingsVaultStatsTitleTextBlock.Text = L("Özet", "Summary", "Xülasə");
                // Empty paths are shown as "-".
                SettingsActiveVaultPathTextBlock.Text = string.IsNullOrWhiteSpace(activeVaultPath) ? "-" : activeVaultPath;
                SettingsConfiguredVaultPathTextBlock.Text = string.IsNullOrWhiteSpace(configuredVaultPath) ? "-" : configuredVaultPath;
                // Only markdown sizes from outside system paths make up the total, as computed in
                // GetVaultInsights.
                SettingsVaultStatsTextBlock.Text = string.Format(
                    _localizationService.GetCulture(),
                    L("{0} not • {1} plan • {2} konu • {3} çöp öğesi • {4} sürüm • {5}", "{0} notes • {1} plans • {2} topics • {3} trash items • {4} versions • {5}", "{0} qeyd • {1} plan • {2} mövzu • {3} zibil elementi • {4} versiya • {5}"),
                    vaultInsights.NoteCount,
                    vaultInsights.WeeklyPlanCount,
                    vaultInsights.TopicCount,
                    vaultInsights.TrashCount,
                    vaultInsights.VersionCount,
                    FormatBytes(vaultInsights.TotalBytes));
                // The notice with restart and revert buttons is visible only for a pending vault
                // change.
                SettingsPendingVaultNoticeBorder.Visibility = hasPendingVaultChange ? Visibility.Visible : Visibility.Collapsed;
                SettingsPendingVaultTextBlock.Text = L("Yeni kasa yolu kaydedildi. Değişiklik bir sonraki açılışta uygulanır.", "The new vault path is saved. The change will apply on next launch.", "Yeni kassa yolu saxlanıldı. Dəyişiklik növbəti açılışda tətbiq olunacaq.");
                SettingsRestartButton.Content = L("Şimdi yeniden başlat", "Restart now", "İndi yenidən başlat");
                SettingsCancelVaultChangeButton.Content = L("Değişikliği geri al", "Revert change", "Dəyişikliyi geri al");
                SettingsOpenVaultButton.Content = L("Kasayı aç", "Open vault", "Kassanı aç");
                SettingsChangeVaultButton.Content = L("Konumu değiştir", "Change location", "Yeri dəyiş");
                SettingsRefreshVaultButton.Content = L("Kasayı yenile", "Refresh vault", "Kassanı yenilə");
                SettingsSecurityPanelTitleTextBlock.Text = L("Güvenlik ve bakım", "Security and maintenance", "Təhlükəsizlik və baxım");
                SettingsSecurityPanelDescriptionTextBlock.Text = L("Parolanı güncelle, tercihleri varsayılanlara döndür ve sürüm bilgisini gör.", "Update your password, restore defaults, and review app version details.", "Parolu yenilə, standart ayarları bərpa et və versiya məlumatını gör.");
                SettingsPasswordTitleTextBlock.Text = L("Parola koruması", "Password protection", "Parol qoruması");
                // The password text reads the current state from the auth service each time the
                // page is filled.
                SettingsPasswordStatusTextBlock.Text = _authService.HasPassword()
                    ? L("Uygulama yerel parola ile korunuyor.", "The app is protected with a local password.", "Tətbiq yerli parol ilə qorunur.")
                    : L("Henüz bir parola ayarlanmadı.", "No password has been configured yet.", "Hələ parol qurulmayıb.");
                SettingsChangePasswordButton.Content = L("Parolayı değiştir", "Change password", "Parolu dəyiş");
                SettingsResetTitleTextBlock.Text = L("Tercihleri sıfırla", "Reset preferences", "Ayarları sıfırla");
                SettingsResetDescriptionTextBlock.Text = L("Tema, dil ve editör tercihlerini varsayılana döndür.", "Restore theme, language, and editor preferences to defaults.", "Tema, dil və editor ayarlarını standartlara qaytar.");
                SettingsResetPreferencesButton.Content = L("Varsayılanlara dön", "Restore defaults", "Standartlara qaytar");
                SettingsSecurityFootnoteTextBlock.Text = L("Ayar değişiklikleri yerel oturuma kaydedilir. Kasa yolu değişikliği için yeniden başlatma gerekir.", "Preference changes are saved locally. Vault path changes require a restart.", "Ayar dəyişiklikləri lokal saxlanılır. Kassa yolu dəyişikliyi üçün yenidən başlatma lazımdır.");
            }
            finally
            {
                _isUpdatingSettingsView = false;
            }
        }

        /// <summary>
        /// Counts topics, trash entries, notes, weekly plans, history versions and note bytes for
        /// the active vault; with no usable root, all stay at their defaults.
        /// </summary>
        private VaultInsights GetVaultInsights()
        {
            var insights = new VaultInsights();
            if (_vaultService == null || string.IsNullOrWhiteSpace(_vaultService.RootPath) || !SafeDirectoryExists(_vaultService.RootPath))
            {
                return insights;
            }

            insights.TopicCount = CountVisibleVaultDirectories(_vaultService.RootPath);
            insights.TrashCount = _vaultService.GetTrashEntries().Count;

            // System paths are skipped, so history copies do not count as notes or add to the
            // total size.
            foreach (var markdownFile in EnumerateVaultMarkdownFiles(_vaultService.RootPath, includeSystemPaths: false))
            {
                // Weekly plans are counted apart, so a markdown file adds to exactly one of the
                // two counts.
                if (_vaultService.IsWeeklyPlannerNotePath(markdownFile))
                {
                    insights.WeeklyPlanCount++;
                }
                else
                {
                    insights.NoteCount++;
                }

                // A file whose size cannot be read is still counted but adds no bytes.
                try
                {
                    insights.TotalBytes += new FileInfo(markdownFile).Length;
                }
                catch
                {
                }
            }

            // Versions are markdown files under the .history folder, counted with system paths
            // included since that folder is itself one.
            var historyPath = Path.Combine(_vaultService.RootPath, ".history");
            if (SafeDirectoryExists(historyPath))
            {
                insights.VersionCount = EnumerateVaultMarkdownFiles(historyPath, includeSystemPaths: true).Count();
            }

            return insights;
        }

        /// <summary>
        /// Turns an assembly version into major.minor.build text, with "1.0.0" when there is none.
        /// </summary>
        private static string FormatAppVersion(Version? version)
        {
            if (version == null)
            {
                return "1.0.0";
            }

            // An unset build is -1, so Math.Max shows it as 0: version 2.3 gives "2.3.0".
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.Major, version.Minor, Math.Max(0, version.Build));
        }

        private void SettingsThemeChoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during initialization are ignored, so setting up the buttons does not apply a
            // theme.
            if (!_isInitializing && sender is ToggleButton button)
            {
                // The button's Tag holds the theme code; an empty tag changes nothing.
                var tag = Convert.ToString(button.Tag, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    ApplyTheme(tag, true);
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search with a case-insensitive path match; the first match wins,
        /// and null items or an empty path give null.
        /// </summary>
        private VaultItem? FindItemByPath(IEnumerable<VaultItem>? items, string fullPath)
        {
            if (items == null || string.IsNullOrWhiteSpace(fullPath)) return null;

            // A note is checked before its children, so its heading items, which share its path,
            // are never returned in its place.
            foreach (var item in items)
            {
                if (!item.IsHeading && string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase))
                    return item;

                var found = FindItemByPath(item.Children, fullPath);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// The tree item under a mouse event's source, found by walking up to its TreeViewItem.
        /// </summary>
        private VaultItem? ResolveTreeItemFromSource(object originalSource)
        {
            // A null or non-DependencyObject source gives null; so does a source with no
            // TreeViewItem above it, such as empty tree space.
            var element = originalSource as DependencyObject;
            while (element != null && element is not TreeViewItem)
            {
                // Text runs are content elements outside the visual tree; their logical parent
                // leads back into it.
                element = element is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }

            // The item is the container's data context, so this works for any nesting depth.
            return (element as TreeViewItem)?.DataContext as VaultItem;
        }

        /// <summary>
        /// New notes go into the selected topic, or beside the selected or open note, else into
        /// the vault root.
        /// </summary>
        private string GetSelectedFolderPath()
        {
            // With no target, new notes go to the vault root.
            var target = ResolveActionTarget();
            if (target == null) return _vaultService.RootPath;

            // If a note's directory cannot be found, the root is used instead.
            return target.IsFolder
                ? target.FullPath
                : Path.GetDirectoryName(target.FullPath) ?? _vaultService.RootPath;
        }

        private void AttachCurrentNoteStructure()
        {
            // Headings are attached only for an open note that exists on disk.
            if (string.IsNullOrWhiteSpace(_currentNotePath) || !File.Exists(_currentNotePath)) return;

            // The headings come from the note loaded again through the vault service by its path.
            UpdateTreeHeadings(_vaultService.LoadNote(_currentNotePath));
        }

        /// <summary>
        /// The open note's headings become heading items at the top of its tree item's children.
        /// </summary>
        private void UpdateTreeHeadings(NoteDocument document)
        {
            // A note not found in the tree, for example after it was filtered out, gets no
            // headings.
            var noteItem = FindItemByPath(_vaultItems, document.FilePath);
            if (noteItem == null) return;

            // Replacing the items can move the tree's selection; that is not a user's choice.
            _suppressVaultSelectionChanged = true;
            try
            {
                // Notes opened before lose their heading items, so only the open note has them.
                RemoveTreeHeadings(_vaultItems);

                for (var index = 0; index < document.Headings.Count; index++)
                {
                    var heading = document.Headings[index];
                    // Inserting at index puts headings before the note's other children in
                    // document order. For example, headings "Intro" (level 1) and "Plan" (level 2)
                    // give #Intro and ##Plan ahead of any sub-notes.
                    noteItem.Children.Insert(index, new VaultItem
                    {
                        Name = heading.Text,
                        FullPath = document.FilePath,
                        RelativePath = noteItem.RelativePath,
                        IsHeading = true,
                        LineNumber = heading.LineNumber,
                        IconGlyph = new string('#', heading.Level),
                        SecondaryText = "H" + heading.Level
                    });
                }
            }
            finally
            {
                _suppressVaultSelectionChanged = false;
            }

            // Removes heading items at every level of the tree, so only the note handled now keeps
            // them.
            static void RemoveTreeHeadings(IEnumerable<VaultItem> items)
            {
                foreach (var item in items)
                {
                    // ToList copies the matches first, since removing from Children while
                    // enumerating it would throw.
                    foreach (var heading in item.Children.Where(child => child.IsHeading).ToList())
                        item.Children.Remove(heading);
                    RemoveTreeHeadings(item.Children);
                }
            }
        }
    }
}
