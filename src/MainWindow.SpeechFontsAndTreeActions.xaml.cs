/*
 * Helpers behind the main window's speech output, font sizing and note-tree actions. Speech rate
 * is held as a 0 to 100 slider value: it is stored in the session, mapped to the synthesizer's
 * integer rate and shown as a multiplier, and NormalizeTextForSpeech rewrites text into a form
 * suited to reading aloud. Each font size has a displayed value and an actual size that differ by
 * a constant offset, and both are clamped so the two conversions map back onto each other. Tree
 * actions take their target from the tree selection, then the right-clicked item, then the open
 * note. They call the vault service, refresh the tree and reselect the affected path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Web;
using System.Security.Cryptography;
using NotDefteri.Services;
using NotDefteri.Models;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        private void ApplySpeechRate()
        {
            // The session keeps the clamped slider position, not the mapped rate, so a restored
            // session feeds back through the same mapping.
            var normalizedSliderValue = NormalizeSpeechRateSliderValue(_speechRateSliderValue);
            var mappedRate = MapSliderToSpeechRate(normalizedSliderValue);
            _session.SpeechRate = normalizedSliderValue;

            // The built-in synthesizer always gets the new rate; the second voice is updated only
            // when one has been set up.
            _speechSynthesizer.Rate = mappedRate;

            if (_oneCoreSpeechVoice != null)
            {
                ApplySpeechRateToOneCoreVoice(_oneCoreSpeechVoice);
            }
        }

        private void ApplySpeechRateToOneCoreVoice(dynamic oneCoreVoice)
        {
            if (oneCoreVoice == null)
            {
                return;
            }

            try
            {
                // MapSliderToSpeechRate clamps the raw slider value itself, so this gives the same
                // rate that ApplySpeechRate sets on the built-in synthesizer.
                oneCoreVoice.Rate = MapSliderToSpeechRate(_speechRateSliderValue);
            }
            catch
            {
                // Keep existing playback alive even if this voice/runtime rejects rate changes.
            }
        }

        private double NormalizeSpeechRateSliderValue(double value)
        {
            // Clamps to 0..100, for example -5 gives 0 and 140 gives 100; every speech mapping
            // below relies on this range.
            return Math.Max(0, Math.Min(100, value));
        }

        private double NormalizeEditorFontSize(double value)
        {
            // Editor display size is kept between MinimumEditorFontSize and MaximumEditorFontSize.
            // The actual applied size is that value plus EditorFontVisualOffset, and the
            // display-to-actual mappings are inverse within this range.
            return Math.Max(MinimumEditorFontSize, Math.Min(MaximumEditorFontSize, value));
        }

        private double MapEditorFontDisplaySizeToActual(double displaySize)
        {
            // Display and actual sizes differ only by EditorFontVisualOffset, so a display size
            // above MaximumEditorFontSize is first pulled back to the maximum and then offset.
            return NormalizeEditorFontSize(displaySize) + EditorFontVisualOffset;
        }

        private double NormalizeEditorFontActualSize(double actualSize)
        {
            // The bounds are the display limits shifted by the offset, so any actual size passed
            // to MapEditorFontActualSizeToDisplay lands back inside the display range after the
            // offset is removed.
            return Math.Max(MapEditorFontDisplaySizeToActual(MinimumEditorFontSize), Math.Min(MapEditorFontDisplaySizeToActual(MaximumEditorFontSize), actualSize));
        }

        private double MapEditorFontActualSizeToDisplay(double actualSize)
        {
            // Clamping the actual size before subtracting the offset, and the display size after
            // it, means a stored size that is far too large or too small still yields a valid
            // display value.
            return NormalizeEditorFontSize(NormalizeEditorFontActualSize(actualSize) - EditorFontVisualOffset);
        }

        private double NormalizeWeeklyPlannerFontDisplaySize(double value)
        {
            return Math.Max(WeeklyPlannerMinimumFontSize, Math.Min(WeeklyPlannerMaximumFontSize, value));
        }

        private double MapWeeklyPlannerFontDisplaySizeToActual(double displaySize)
        {
            // Same scheme as the editor, with the weekly planner's own limits and
            // WeeklyPlannerFontVisualOffset.
            return NormalizeWeeklyPlannerFontDisplaySize(displaySize) + WeeklyPlannerFontVisualOffset;
        }

        private double NormalizeWeeklyPlannerFontActualSize(double actualSize)
        {
            // Actual size is clamped to the image of the display range, so converting back always
            // yields a display size within WeeklyPlannerMinimumFontSize..WeeklyPlannerMaximumFontSize.
            return Math.Max(
                MapWeeklyPlannerFontDisplaySizeToActual(WeeklyPlannerMinimumFontSize),
                Math.Min(MapWeeklyPlannerFontDisplaySizeToActual(WeeklyPlannerMaximumFontSize), actualSize));
        }

        private double MapWeeklyPlannerFontActualSizeToDisplay(double actualSize)
        {
            return NormalizeWeeklyPlannerFontDisplaySize(NormalizeWeeklyPlannerFontActualSize(actualSize) - WeeklyPlannerFontVisualOffset);
        }

        private void ApplyEditorFontFamily(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName))
            {
                // An empty or blank name falls back to Georgia, and that fallback is also what
                // gets written to the session.
                fontName = "Georgia";
            }

            EditorTextBox.FontFamily = new System.Windows.Media.FontFamily(fontName);
            _session.EditorFontFamily = fontName;
        }

        private void ApplyWeeklyPlannerFontFamily(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName))
            {
                fontName = "Georgia";
            }

            var editor = GetCurrentWeeklyPlannerEditor();
            var fontFamily = new System.Windows.Media.FontFamily(fontName);
            editor.FontFamily = fontFamily;
            // Setting the editor's FontFamily changes the default. Applying the value to the
            // selection as well restyles text that is already selected, and Focus keeps typing in
            // the planner editor.
            editor.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.FontFamilyProperty, fontFamily);
            editor.Focus();
        }

        private int MapSliderToSpeechRate(double sliderValue)
        {
            var normalizedSliderValue = NormalizeSpeechRateSliderValue(sliderValue);
            // Maps 0..100 linearly onto -4..4: slider 0 gives -4, 50 gives 0, 100 gives 4, and
            // 62.5 gives 1.0.
            var rate = (normalizedSliderValue - 50d) / 50d * 4d;

            // Halves round away from zero, so slider 56.25 (0.5) gives 1 and 43.75 (-0.5) gives -1
            // rather than both giving 0.
            return (int)Math.Round(rate, MidpointRounding.AwayFromZero);
        }

        private double MapSliderToSpeechMultiplier(double sliderValue)
        {
            var normalizedSliderValue = NormalizeSpeechRateSliderValue(sliderValue);
            var normalizedPosition = normalizedSliderValue / 100d;

            // Linear over 0.70..1.30: slider 0 gives 0.70, 50 gives 1.00 and 100 gives 1.30.
            return 0.70d + normalizedPosition * 0.60d;
        }

        private string GetSpeechRateDisplayText()
        {
            // Invariant culture keeps a dot as the decimal separator in every UI language, for
            // example "1.00x".
            return MapSliderToSpeechMultiplier(_speechRateSliderValue).ToString("0.00", CultureInfo.InvariantCulture) + "x";
        }

        private void StopAllSpeech()
        {
            // Queued and current prompts on the built-in synthesizer are cancelled first, whether
            // or not the second voice is in use.
            _speechSynthesizer.SpeakAsyncCancelAll();

            if (!_useOneCoreSpeechVoice || _oneCoreSpeechVoice == null)
            {
                return;
            }

            try
            {
                // Speaking an empty string on the second voice is how its playback gets cut off;
                // it is skipped when that voice is off or missing.
                _oneCoreSpeechVoice.Speak(string.Empty, 3);
            }
            catch
            {
                // Ignore runtime issues while forcing a blank interrupt.
            }
        }

        private string NormalizeTextForSpeech(string text)
        {
            // Null becomes empty, so null, empty and whitespace-only input all return an empty
            // string.
            var value = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Multiline makes ^ match at every line start, so heading markers of one to six # are
            // removed from each line, not only the first.
            value = Regex.Replace(value, @"^#{1,6}\s*", string.Empty, RegexOptions.Multiline);
            // Paragraph breaks must become sentence stops before single line breaks become commas,
            // otherwise a blank line would turn into ", , ". For example "a\n\nb\nc" becomes "a.
            // b, c".
            value = Regex.Replace(value, @"(\r?\n){2,}", ". ");
            value = Regex.Replace(value, @"\r?\n", ", ");

            // Triple backticks are handled before single ones so that a fence is read as a phrase
            // instead of turning into three spaces.
            value = value.Replace("```", " kod bloğu ");
            value = value.Replace("`", " ");
            value = value.Replace("[[", string.Empty).Replace("]]", string.Empty);
            // Em and en dashes become sentence breaks before plain hyphens turn into spaces,
            // because the hyphen rule would not touch them anyway.
            value = value.Replace("—", ". ");
            value = value.Replace("–", ". ");
            value = value.Replace("-", " ");
            value = value.Replace("_", " ");
            value = value.Replace("/", " bölü ");
            value = value.Replace("\\", " ");
            value = value.Replace("&", " ve ");
            value = value.Replace("@", " et ");
            value = value.Replace("=", " eşittir ");

            // Checkbox markers are turned into words here, before the bracket-stripping step below
            // removes every square bracket.
            value = Regex.Replace(value, @"\[(x|X)\]", " tamamlandı ");
            value = Regex.Replace(value, @"\[\s\]", " yapılacak ");
            // Leading # marks on tag-like words are dropped and the word is kept, so "#work"
            // becomes "work".
            value = Regex.Replace(value, @"#+([A-Za-z0-9_]+)", "$1");
            value = Regex.Replace(value, @"https?://\S+", " bağlantı ", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"www\.\S+", " internet adresi ", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\b(\w+)@(\w+)\.(\w+)\b", "$1 et $2 nokta $3", RegexOptions.IgnoreCase);
            // Only a dot or comma between two digits is spoken as a word, so "3.5" becomes "3
            // nokta 5" while a sentence-ending dot is left alone.
            value = Regex.Replace(value, @"(?<=\d)\.(?=\d)", " nokta ");
            value = Regex.Replace(value, @"(?<=\d),(?=\d)", " virgül ");
            // A colon or semicolon right after a letter and before whitespace or the end of the
            // text becomes a sentence break.
            value = Regex.Replace(value, @"(?<=[A-Za-zÇĞİÖŞÜçğıöşü])[:;](?=\s|$)", ". ");
            value = Regex.Replace(value, @"[“”""'‘’]", " ");
            value = Regex.Replace(value, @"[()\[\]{}<>]", " ");

            // Word boundaries stop these rules from firing inside longer words: "AI" inside
            // "OpenAI" has no boundary before it, and \bHTTP\b does not match "HTTPS". IgnoreCase
            // means lower-case forms are spelled out too.
            value = Regex.Replace(value, @"\bAPI\b", "A P I", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bAI\b", "A İ", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bOpenAI\b", "Open Ey Ay", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bJSON\b", "Cey son", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bSQL\b", "Es Ku El", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bCSS\b", "Ce Es Es", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bHTML\b", "H T M L", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bXML\b", "İks Em El", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bPDF\b", "Pe De Ef", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bURL\b", "U Ar El", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bHTTP\b", "H T T P", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bHTTPS\b", "H T T P S", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bC#(?!\w)", "C sharp", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bJS\b", "Ce Es", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bTS\b", "Te Es", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bUI\b", "Yu Ay", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bUX\b", "Yu Eks", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bCPU\b", "Si Pi Yu", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bGPU\b", "Ci Pi Yu", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bRAM\b", "Rem", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bSEO\b", "Se O", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bWWW\b", "Ve Ve Ve", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bvs\.(?!\w)", "ve saire", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\betc\.(?!\w)", "ve benzeri", RegexOptions.IgnoreCase);

            // Runs of two or more sentence marks collapse to the last one captured, so "..."
            // becomes "." and "?!" becomes "!".
            value = Regex.Replace(value, @"([.!?]){2,}", "$1");
            // Spaces before punctuation are removed first and a single space is then added after
            // any mark directly followed by text, so "a ,b" becomes "a, b". The last step
            // collapses all whitespace and trims the ends.
            value = Regex.Replace(value, @"\s+([,.!?;:])", "$1");
            value = Regex.Replace(value, @"([,.!?;:])(?=\S)", "$1 ");
            value = Regex.Replace(value, @"\s+", " ").Trim();

            return value;
        }

        private void CreateRootFolderWithPrompt()
        {
            CreateFolderWithPrompt(_vaultService.RootPath);
        }

        private void CreateFolderWithPrompt(string parentFolder)
        {
            var topicName = PromptForName(T("CreateTopicTitle"), T("CreateTopicPrompt"), T("CreateTopicDefault"));
            if (string.IsNullOrWhiteSpace(topicName))
            {
                StatusTextBlock.Text = T("CreateTopicCanceled");
                return;
            }

            // An empty parent path falls back to the vault root, so the menu can create a
            // top-level topic when no folder is selected.
            var path = _vaultService.CreateFolder(
                string.IsNullOrWhiteSpace(parentFolder)
                    ? _vaultService.RootPath
                    : parentFolder,
                topicName);

            // Each new topic gets its content note right away, and that note is what gets opened
            // below; whether it was newly created does not matter here.
            var starterNotePath = _vaultService.GetOrCreateTopicContentNote(
                path,
                BuildTopicStarterContent(topicName),
                out _);

            // The tree is refreshed before opening and selecting so that the new folder and note
            // exist as tree items; the cleared context target stops a later action from reusing
            // the right-clicked item.
            RefreshVault();
            OpenNote(starterNotePath, saveCurrentFirst: true);
            SelectTreeItemByPath(path);
            EditorTextBox.Focus();
            _contextMenuTarget = null;
            StatusTextBlock.Text = Tf("CreateTopicCreated", topicName);
        }

        private string GetTopicStarterNoteName()
        {
            return L("Genel Not", "Overview", "Umumi Qeyd");
        }

        private IEnumerable<string> GetTopicStarterNoteNames()
        {
            // The localized name comes first, followed by all three fixed names. Distinct with a
            // case-insensitive comparer drops the fixed entry that repeats the localized name, so
            // three names remain.
            return new[]
            {
                GetTopicStarterNoteName(),
                "Genel Not",
                "Overview",
                "Umumi Qeyd"
            }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private string GetOrCreateTopicStarterNotePath(VaultItem topicItem, out bool created)
        {
            created = false;
            // Returns an empty path, with created left false, for null items, non-folders, blank
            // paths or folders no longer on disk.
            if (topicItem == null || !topicItem.IsFolder || string.IsNullOrWhiteSpace(topicItem.FullPath) || !SafeDirectoryExists(topicItem.FullPath))
            {
                return string.Empty;
            }

            // Falls back to the folder's last path segment when the item has no display name.
            var topicName = string.IsNullOrWhiteSpace(topicItem.Name)
                ? Path.GetFileName(topicItem.FullPath)
                : topicItem.Name;
            return _vaultService.GetOrCreateTopicContentNote(topicItem.FullPath, BuildTopicStarterContent(topicName), out created);
        }

        private void OpenTopicStarterNote(VaultItem topicItem)
        {
            // Guards against re-entry: opening, refreshing and selecting below can run while this
            // call is still in progress, and any nested call returns at once. The flag is reset in
            // finally, so early returns or exceptions do not leave it set.
            if (_isOpeningTopicStarterNote)
            {
                return;
            }

            _isOpeningTopicStarterNote = true;

            try
            {
                var notePath = GetOrCreateTopicStarterNotePath(topicItem, out var created);
                if (string.IsNullOrWhiteSpace(notePath))
                {
                    return;
                }

                // If the starter note is already open, only focus moves; nothing is saved or
                // reloaded.
                if (string.Equals(_currentNotePath, notePath, StringComparison.OrdinalIgnoreCase))
                {
                    EditorTextBox.Focus();
                    return;
                }

                if (created)
                {
                    // The tree is refreshed only when the note file was just made, so that it
                    // appears before it is opened.
                    RefreshVault();
                }

                OpenNote(notePath, saveCurrentFirst: true);
                // If OpenNote did not switch to the note, for example because saving the current
                // one failed, the selection is left where it is.
                if (!string.Equals(_currentNotePath, notePath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                SelectTreeItemByPath(topicItem.FullPath);
                EditorTextBox.Focus();
            }
            finally
            {
                _isOpeningTopicStarterNote = false;
            }
        }

        private string BuildTopicStarterContent(string topicName)
        {
            return string.Empty;
        }

        private void RenameSelectedItem()
        {
            var item = ResolveActionTarget();
            if (item == null)
            {
                StatusTextBlock.Text = T("RenameSelectFirst");
                return;
            }

            // Renaming moves files on disk, so unsaved edits are saved first whenever the item is
            // the open note or a folder holding it. A failed save cancels the rename.
            if ((!item.IsFolder && string.Equals(_currentNotePath, item.FullPath, StringComparison.OrdinalIgnoreCase)) ||
                (item.IsFolder && IsCurrentNoteInsideFolder(item.FullPath)))
            {
                if (_isDirty && !SaveCurrentNote(silent: true))
                {
                    return;
                }
            }

            var dialogTitle = item.IsFolder
                ? T("RenameTopicTitle")
                : T("RenameNoteTitle");

            var newName = PromptForName(
                dialogTitle,
                T("RenamePrompt"),
                item.Name);

            // The comparison is ordinal, so a change only in letter case still goes to the vault
            // service.
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, item.Name, StringComparison.Ordinal))
            {
                return;
            }

            var oldPath = item.FullPath;
            var newPath = _vaultService.RenameItem(oldPath, newName);

            // A path that compares equal ignoring case means the vault service did not move
            // anything.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                StatusTextBlock.Text = T("RenameUnchanged");
                return;
            }

            if (item.IsFolder)
            {
                UpdateCurrentNotePathForMovedFolder(oldPath, newPath);
            }
            else if (string.Equals(_currentNotePath, oldPath, StringComparison.OrdinalIgnoreCase))
            {
                _currentNotePath = newPath;
                // The note is reloaded from its new path without saving first, because its content
                // was already saved above.
                OpenNote(_currentNotePath, saveCurrentFirst: false);
                CurrentNoteTitleTextBlock.Text = newName;
            }
            else if (!File.Exists(_currentNotePath))
            {
                // An open child note has moved along with the renamed note's child-note folder.
                UpdateCurrentNotePathForMovedFolder(Path.ChangeExtension(oldPath, null), Path.ChangeExtension(newPath, null));
            }

            RefreshVault();
            SelectTreeItemByPath(newPath);
            // The session is saved so a renamed open note reopens from its new path next time.
            SaveSession();
            _contextMenuTarget = null;

            StatusTextBlock.Text = item.IsFolder
                ? Tf("RenameTopicUpdated", newName)
                : Tf("RenameNoteUpdated", newName);
        }

        private VaultItem? ResolveActionTarget()
        {
            // The tree selection wins over the right-clicked item. Headings fall through to the
            // next source, and trash items give null so rename and delete never act on them.
            if (VaultTreeView.SelectedItem is VaultItem selectedItem && !selectedItem.IsHeading)
            {
                return selectedItem.IsTrashItem ? null : selectedItem;
            }

            if (_contextMenuTarget != null && !_contextMenuTarget.IsHeading)
            {
                return _contextMenuTarget.IsTrashItem ? null : _contextMenuTarget;
            }

            if (!string.IsNullOrWhiteSpace(_currentNotePath))
            {
                // With nothing selected, the open note is wrapped in a temporary item with
                // IsFolder false, so rename and delete still work on it. RelativePath holds the
                // full path here.
                return new VaultItem
                {
                    Name = Path.GetFileNameWithoutExtension(_currentNotePath),
                    FullPath = _currentNotePath,
                    RelativePath = _currentNotePath,
                    IsFolder = false,
                    IconGlyph = "\uE8A5",
                    IconFontFamily = "Segoe MDL2 Assets",
                    IconBackground = "#DDF4F2",
                    IconForeground = "#157A6E",
                    IconBorderBrush = "#BFE7E1"
                };
            }

            return null;
        }

        private void SetContextMenuTargetFromSender(object sender)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            // Any sender whose DataContext is not a VaultItem clears the target to null.
            _contextMenuTarget = element.DataContext as VaultItem;
        }

        private void VaultTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selection made by code, or by a tree rebuilt under the user, opens nothing.
            if (_suppressVaultSelectionChanged || _isInitializing || e.NewValue is not VaultItem item)
            {
                return;
            }

            // Branch order matters: trash entries open their trash view, folders open their
            // starter note, and a note opens only if it is not already open.
            if (item.IsTrashItem)
            {
                OpenTrashEntry(item.TrashEntryId);
            }
            else if (item.IsFolder)
            {
                OpenTopicStarterNote(item);
            }
            else if (!string.Equals(_currentNotePath, item.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                OpenNote(item.FullPath, saveCurrentFirst: true);
            }
            else if (item.IsHeading)
            {
                // Heading items exist only under the open note.
                EditorTextBox.ScrollToLine(item.LineNumber);
            }
        }

        /// <summary>
        /// Rename and delete act on the tree's selection before the right-clicked item, so the
        /// right-clicked item is selected as well as remembered.
        /// </summary>
        private void PrepareContextMenuAction(object sender)
        {
            SetContextMenuTargetFromSender(sender);
            if (_contextMenuTarget != null)
            {
                // The item is selected through the tree so that ResolveActionTarget, which checks
                // the selection first, picks the right-clicked item.
                SelectTreeItem(_contextMenuTarget);
            }
        }

        private void ContextNewNoteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PrepareContextMenuAction(sender);
            CreateNoteFromTemplate();
        }

        private void ContextChildNoteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PrepareContextMenuAction(sender);
            // A topic has no companion folder; a note made from its menu goes into the topic.
            if (_contextMenuTarget == null || _contextMenuTarget.IsFolder)
            {
                CreateNoteFromTemplate();
                return;
            }

            var noteName = PromptForName(T("ContextChildNote"), L("Not adını yaz", "Enter the note name", "Qeydin adını yaz"), "Yeni Not");
            if (string.IsNullOrWhiteSpace(noteName))
            {
                return;
            }

            // The child note is created under the right-clicked note's path with the template
            // currently chosen in the combo box, which may be null.
            OpenCreatedNote(_vaultService.CreateChildNote(_contextMenuTarget.FullPath, noteName, TemplateComboBox.SelectedItem as TemplateDefinition));
        }

        private void ContextNewTopicMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PrepareContextMenuAction(sender);
            // The new topic goes under whatever folder is selected once PrepareContextMenuAction
            // has selected the right-clicked item.
            CreateFolderWithPrompt(GetSelectedFolderPath());
        }

        private void ContextRenameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PrepareContextMenuAction(sender);
            RenameSelectedItem();
        }

        private void ContextDeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PrepareContextMenuAction(sender);
            DeleteSelectedItem();
        }

        private void RenameCurrentItemButton_Click(object sender, RoutedEventArgs e)
        {
            RenameSelectedItem();
        }

        private void DeleteCurrentItemButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedItem();
        }

        private void NewTitleButton_Click(object sender, RoutedEventArgs e)
        {
            // In note view the button creates a root topic; in any other view it only returns to
            // the notes view.
            if (_workspaceViewMode == WorkspaceViewMode.Note)
            {
                CreateRootFolderWithPrompt();
            }
            else
            {
                ShowNotesView(true);
            }
        }

        private void TrashButton_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles between the trash and the notes view.
            if (_workspaceViewMode == WorkspaceViewMode.Trash)
            {
                ShowNotesView(true);
            }
            else
            {
                ShowTrashView();
            }
        }

        private void RestoreTrashItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentTrashEntryId))
            {
                StatusTextBlock.Text = T("TrashRestoreSelectFirst");
                return;
            }

            string restoredPath;
            try
            {
                restoredPath = _vaultService.RestoreTrashEntry(_currentTrashEntryId);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                restoredPath = string.Empty;
            }

            // A blank path returned by the service is treated the same as a caught failure.
            if (string.IsNullOrWhiteSpace(restoredPath))
            {
                StatusTextBlock.Text = T("TrashRestoreFailed");
                return;
            }

            // With no entry open, the refresh shows the trash overview again.
            _currentTrashEntryId = string.Empty;
            RefreshVault();
            // The status shows the restored item's file name without its extension.
            StatusTextBlock.Text = Tf("TrashRestored", Path.GetFileNameWithoutExtension(restoredPath));
        }
    }
}
