/*
 * Keeps the window's text, sidebar, theme brushes and weekly planner in step with the current
 * language, view mode and theme, and walks the vault folder tree on disk. The Update methods read
 * shared state: the language code from _localizationService, _workspaceViewMode, the theme code in
 * _session, and the current note path and trash entry id; ApplyLocalizedStaticText sets the fixed
 * labels and then calls the sidebar, header, theme and tab update methods. Folder walks use an
 * explicit stack with a depth cap and a visited set keyed by normalized path, and their helpers
 * skip directory reparse points and turn file-system errors into empty results. Theme colours are
 * changed by replacing whole brush resources, so elements that hold a resource reference repaint.
 * The planner maps seven tab editors onto the "## day" sections of one markdown note;
 * InitializeWeeklyPlannerEditors must run before a plan is opened, and OpenWeeklyPlanner sets the
 * path that SaveWeeklyPlanner writes back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NotDefteri.Controls;
using NotDefteri.Models;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rewrites every static label, tooltip and menu header for the current language, so it can
        /// run again after a language switch. Most text goes through resource keys, but some labels
        /// pick inline strings from the language code, where any code other than "en" or "az" gets
        /// the Turkish text.
        /// </summary>
        private void ApplyLocalizedStaticText()
        {
            Title = T("WindowTitle");
            BrandNamePrimaryTextBlock.Text = T("BrandNamePrimary");
            BrandNameAccentTextBlock.Text = T("BrandNameAccent");
            BrandTaglineTextBlock.Text = T("BrandTagline");
            WeeklyPlanButton.ToolTip = T("WeeklyPlanTooltip");
            WeeklyPlanButtonTextBlock.Text = T("WeeklyPlan");
            FontDecreaseButton.ToolTip = T("FontDecreaseTooltip");
            FontIncreaseButton.ToolTip = T("FontIncreaseTooltip");
            EditorStylesButton.ToolTip = T("StylesTooltip");
            EditorStylesTextBlock.Text = T("Styles");
            BoldSelectionButton.ToolTip = T("BoldTooltip");
            TranslateSelectionButton.ToolTip = T("TranslateTooltip");
            SpeakButton.ToolTip = T("SpeakTooltip");
            SpeakButtonTextBlock.Text = T("Speak");
            StopSpeakingButton.ToolTip = T("StopSpeakTooltip");
            StopSpeakingTextBlock.Text = T("Stop");
            BottomTranslateLabelTextBlock.Text = L("Çevir", "Translate", "Çevir");
            BottomSpeakLabelTextBlock.Text = L("Seslendir", "Speak", "Səsləndir");
            BottomSpeakStartTextBlock.Text = L("Başlat", "Start", "Başlat");
            BottomSpeakStopTextBlock.Text = L("Durdur", "Stop", "Dayandır");
            NewNoteButton.ToolTip = T("NoteTooltip");
            NewNoteButtonTextBlock.Text = T("Note");
            SearchButton.ToolTip = T("SearchTooltip");
            LanguageButton.ToolTip = T("LanguageTooltip");
            // The short code comes from the same language code as the checked menu items below, so
            // the button and the menus agree.
            LanguageButtonTextBlock.Text = GetSelectedLanguageShortCode();
            ThemeButton.ToolTip = T("ThemeTooltip");
            WeeklyPlannerLanguageButton.ToolTip = T("LanguageTooltip");
            WeeklyPlannerLanguageButtonTextBlock.Text = GetSelectedLanguageShortCode();
            TrashButtonTextBlock.Text = T("Trash");
            TrashButton.ToolTip = T("TrashTooltip");
            SettingsButtonTextBlock.Text = T("Settings");
            SettingsButton.ToolTip = T("SettingsTooltip");
            // The primary sidebar button's text depends on the view mode, so it is rebuilt here
            // instead of being set to one fixed key.
            UpdatePrimarySidebarAction();
            RestoreTrashItemButtonTextBlock.Text = T("Restore");
            RestoreTrashItemButton.ToolTip = T("RestoreTooltip");

            TurkishLanguageMenuItem.Header = T("Turkish");
            EnglishLanguageMenuItem.Header = T("English");
            AzerbaijaniLanguageMenuItem.Header = T("Azerbaijani");

            GoldThemeMenuItem.Header = T("GoldTheme");
            LightThemeMenuItem.Header = T("LightTheme");
            DarkThemeMenuItem.Header = T("DarkTheme");

            WeeklyPlannerTurkishLanguageMenuItem.Header = T("Turkish");
            WeeklyPlannerEnglishLanguageMenuItem.Header = T("English");
            WeeklyPlannerAzerbaijaniLanguageMenuItem.Header = T("Azerbaijani");

            // Each trio of menu items gets at most one check. A code other than "tr", "en" or "az"
            // leaves all six items unchecked.
            var code = _localizationService.CurrentLanguageCode;
            TurkishLanguageMenuItem.IsChecked = code == "tr";
            EnglishLanguageMenuItem.IsChecked = code == "en";
            AzerbaijaniLanguageMenuItem.IsChecked = code == "az";
            WeeklyPlannerTurkishLanguageMenuItem.IsChecked = code == "tr";
            WeeklyPlannerEnglishLanguageMenuItem.IsChecked = code == "en";
            WeeklyPlannerAzerbaijaniLanguageMenuItem.IsChecked = code == "az";
            UpdateSidebarHeaderTitle();
            // For the Slow entry only "en" is told apart, so "az" shows the same text as Turkish.
            // "Normal" is the same in every language.
            SpeechRateSlowMenuItem.Header = code == "en" ? "Slow" : "Yavaş";
            SpeechRateNormalMenuItem.Header = "Normal";
            SpeechRateFastMenuItem.Header = code == "en" ? "Fast" : code == "az" ? "Sürətli" : "Hızlı";
            SpeechRateVeryFastMenuItem.Header = code == "en" ? "Very fast" : code == "az" ? "Çox sürətli" : "Çok hızlı";

            WeeklyPlannerTitleTextBlock.Text = T("WeeklyPlan");
            WeeklyPlannerStylesTextBlock.Text = T("Styles");
            EditorFontStylesCardTitleTextBlock.Text = code == "en" ? "Modern font styles" : code == "az" ? "Müasir yazı stilləri" : "Modern yazı stilleri";
            EditorFontStylesCardSubtitleTextBlock.Text = code == "en" ? "15 popular fonts ready to apply" : code == "az" ? "Sürətli seçim üçün 15 populyar stil" : "Hızlı seçim için 15 popüler stil";
            WeeklyPlannerFontStylesCardTitleTextBlock.Text = code == "en" ? "Modern font styles" : code == "az" ? "Müasir yazı stilləri" : "Modern yazı stilleri";
            WeeklyPlannerFontStylesCardSubtitleTextBlock.Text = code == "en" ? "Fixed font card for the planner" : code == "az" ? "Plan səhifəsi üçün sabit stil kartı" : "Plan sayfası için sabit stil kartı";
            CommandPaletteTitleTextBlock.Text = code == "en" ? "Search and commands" : code == "az" ? "Axtarış və əmrlər" : "Arama ve komutlar";
            CommandPaletteHintTextBlock.Text = code == "en" ? "Click outside or press Esc to close." : code == "az" ? "Bağlamaq üçün çölə kliklə və ya Esc bas." : "Çıkmak için dışarı tıkla veya Esc tuşuna bas.";
            SaveWeeklyPlannerTextBlock.Text = T("Save");
            CloseWeeklyPlannerTextBlock.Text = T("Close");
            // Theme names are localized too, so the theme button and menu are refreshed after a
            // language change.
            UpdateThemeMenuState();

            // These helpers build text that also depends on the trash count, view mode and
            // selection, so they run last, after the language-only labels.
            UpdateWeeklyPlannerTabHeaders();
            UpdateSidebarFooterButtons();
            UpdateHeaderActionButtons();
            UpdateSettingsView();
        }

        /// <summary>
        /// Runs each time a vault item's context menu opens. It relabels the items for the current
        /// language and hides the whole menu, along with every item, for trash entries.
        /// </summary>
        private void VaultItemContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // The test is "not true" rather than "is false", so a missing or non-VaultItem
            // DataContext makes the value null, and the menu is still shown.
            var isVisible = (menu.DataContext as VaultItem)?.IsTrashItem != true;
            menu.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;

            // Maps menu item names to their localized headers. Items with a name outside this map
            // keep their header but still get the visibility below.
            var resources = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ContextNewNoteMenuItem"] = T("ContextNewNote"),
                ["ContextChildNoteMenuItem"] = T("ContextChildNote"),
                ["ContextNewTopicMenuItem"] = T("ContextNewTopic"),
                ["ContextRenameMenuItem"] = T("ContextRename"),
                ["ContextDeleteMenuItem"] = T("ContextDelete")
            };

            // Only MenuItem children are handled; separators and other children keep their state.
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                if (!string.IsNullOrWhiteSpace(menuItem.Name) && resources.TryGetValue(menuItem.Name, out var text))
                {
                    menuItem.Header = text;
                }

                menuItem.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refreshes the trash and settings buttons at the sidebar foot. Each element is checked
        /// for null, and any element that is not there is skipped.
        /// </summary>
        private void UpdateSidebarFooterButtons()
        {
            if (TrashButtonTextBlock != null)
            {
                // Without a vault service the count is 0. With three trash entries the label
                // becomes the localized trash word followed by " (3)", and with zero entries it is
                // the word alone.
                var trashCount = _vaultService?.GetTrashEntries().Count ?? 0;
                TrashButtonTextBlock.Text = trashCount > 0
                    ? $"{T("Trash")} ({trashCount})"
                    : T("Trash");
            }

            if (TrashButton != null)
            {
                TrashButton.ToolTip = T("TrashTooltip");
            }

            if (SettingsButtonTextBlock != null)
            {
                SettingsButtonTextBlock.Text = T("Settings");
            }

            if (SettingsButton != null)
            {
                SettingsButton.ToolTip = T("SettingsTooltip");
            }
        }

        /// <summary>
        /// The Trash and Settings modes take priority. Every other mode shows the notes title, with
        /// the Turkish text for any language code other than "en" or "az".
        /// </summary>
        private void UpdateSidebarHeaderTitle()
        {
            if (ExplorerTitleTextBlock == null)
            {
                return;
            }

            if (_workspaceViewMode == WorkspaceViewMode.Trash)
            {
                ExplorerTitleTextBlock.Text = T("Trash");
                return;
            }

            if (_workspaceViewMode == WorkspaceViewMode.Settings)
            {
                ExplorerTitleTextBlock.Text = T("Settings");
                return;
            }

            ExplorerTitleTextBlock.Text = _localizationService.CurrentLanguageCode switch
            {
                "en" => "Notes",
                "az" => "Qeydlər",
                _ => "Notlar"
            };
        }

        /// <summary>
        /// In Note mode the button offers a new topic. In every other mode it becomes a way back to
        /// the notes, so its text and tooltip switch together.
        /// </summary>
        private void UpdatePrimarySidebarAction()
        {
            if (NewTitleButton == null || NewTitleButtonTextBlock == null)
            {
                return;
            }

            if (_workspaceViewMode == WorkspaceViewMode.Note)
            {
                NewTitleButtonTextBlock.Text = _localizationService.CurrentLanguageCode switch
                {
                    "en" => "+ New Topic",
                    "az" => "+ Yeni Mövzu",
                    _ => "+ Yeni Konu"
                };
                NewTitleButton.ToolTip = T("TopicTooltip");
                return;
            }

            NewTitleButtonTextBlock.Text = T("BackToNotes");
            NewTitleButton.ToolTip = T("BackToNotesTooltip");
        }

        /// <summary>
        /// Rename and delete are offered only while a note is open in Note mode. Restore is offered
        /// only in Trash mode when a trash entry is selected, so a blank id hides it.
        /// </summary>
        private void UpdateHeaderActionButtons()
        {
            var showEditorActions = _workspaceViewMode == WorkspaceViewMode.Note && !string.IsNullOrWhiteSpace(_currentNotePath);
            if (RenameCurrentItemButton != null)
            {
                RenameCurrentItemButton.Visibility = showEditorActions ? Visibility.Visible : Visibility.Collapsed;
            }

            if (DeleteCurrentItemButton != null)
            {
                DeleteCurrentItemButton.Visibility = showEditorActions ? Visibility.Visible : Visibility.Collapsed;
            }

            if (RestoreTrashItemButton != null)
            {
                RestoreTrashItemButton.Visibility = _workspaceViewMode == WorkspaceViewMode.Trash
                                                    && !string.IsNullOrWhiteSpace(_currentTrashEntryId)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Counts the folders below parentPath that appear as topics. The .history and .trash
        /// folders are left out, along with any folder that has a markdown file of the same name
        /// beside it, and none of these is descended into. For example, with "A.md", folder "A" and
        /// folder "B" present, only "B" and the folders under it are counted.
        /// </summary>
        private int CountVisibleVaultDirectories(string parentPath)
        {
            if (!SafeDirectoryExists(parentPath))
            {
                return 0;
            }

            var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An explicit stack of (path, depth) pairs replaces recursion, so deep trees cannot
            // exhaust the call stack.
            var pendingDirectories = new Stack<Tuple<string, int>>();
            pendingDirectories.Push(Tuple.Create(parentPath, 0));
            var count = 0;

            while (pendingDirectories.Count > 0)
            {
                var current = pendingDirectories.Pop();
                var directoryPath = current.Item1;
                var depth = current.Item2;
                // Paths are compared after normalization, so one folder reached through two
                // spellings of its path is expanded only once. A folder at depth 64 is still
                // expanded; its children are pushed at depth 65 and then skipped here.
                if (depth > 64 || !visitedDirectories.Add(NormalizeVaultPathKey(directoryPath)))
                {
                    continue;
                }

                // Stems are compared case-insensitively, so "Notes.md" hides a folder named
                // "notes".
                var markdownStems = new HashSet<string>(
                    SafeGetFiles(directoryPath, "*.md").Select(Path.GetFileNameWithoutExtension),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var childDirectory in SafeGetDirectories(directoryPath))
                {
                    var directoryName = Path.GetFileName(childDirectory);
                    if (string.Equals(directoryName, ".history", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(directoryName, ".trash", StringComparison.OrdinalIgnoreCase) ||
                        markdownStems.Contains(directoryName))
                    {
                        continue;
                    }

                    // A folder is counted when it is pushed, not when it is popped. Folders at
                    // depth 65 are therefore counted, but nothing below them is.
                    count++;
                    pendingDirectories.Push(Tuple.Create(childDirectory, depth + 1));
                }
            }
            return count;
        }

        private bool IsVaultSystemPath(string? path)
        {
            // Without a path, a vault service or a vault root there is nothing to compare against,
            // so no path counts as a system path.
            if (string.IsNullOrWhiteSpace(path) || _vaultService == null || string.IsNullOrWhiteSpace(_vaultService.RootPath))
            {
                return false;
            }

            var historyRoot = Path.Combine(_vaultService.RootPath, ".history");
            var trashRoot = Path.Combine(_vaultService.RootPath, ".trash");
            // The separator is added on both sides, so the folders themselves and what they hold
            // count, while a sibling such as ".trashbin" does not.
            return (path + Path.DirectorySeparatorChar).StartsWith(historyRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                   || (path + Path.DirectorySeparatorChar).StartsWith(trashRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields every markdown file under rootPath, walking folders depth-first. Because
        /// this is an iterator, nothing is read, not even the existence check, until the caller
        /// starts enumerating. Each folder's files come out before any of its subfolders, and
        /// subfolders pushed later are popped first.
        /// </summary>
        private IEnumerable<string> EnumerateVaultMarkdownFiles(string rootPath, bool includeSystemPaths)
        {
            if (!SafeDirectoryExists(rootPath))
            {
                yield break;
            }

            var visitedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pendingDirectories = new Stack<Tuple<string, int>>();
            pendingDirectories.Push(Tuple.Create(rootPath, 0));

            while (pendingDirectories.Count > 0)
            {
                var current = pendingDirectories.Pop();
                var directoryPath = current.Item1;
                var depth = current.Item2;

                // Unless includeSystemPaths is set, a popped folder inside .history or .trash is
                // dropped before its files are listed. The same depth cap and visited set as
                // CountVisibleVaultDirectories apply.
                if (depth > 64 ||
                    (!includeSystemPaths && IsVaultSystemPath(directoryPath)) ||
                    !visitedDirectories.Add(NormalizeVaultPathKey(directoryPath)))
                {
                    continue;
                }

                foreach (var markdownFile in SafeGetFiles(directoryPath, "*.md"))
                {
                    // The system-path test is applied to files and to child folders too, so
                    // nothing under the vault's .history or .trash is returned unless
                    // includeSystemPaths is set.
                    if (includeSystemPaths || !IsVaultSystemPath(markdownFile))
                    {
                        yield return markdownFile;
                    }
                }

                foreach (var childDirectory in SafeGetDirectories(directoryPath))
                {
                    if (includeSystemPaths || !IsVaultSystemPath(childDirectory))
                    {
                        pendingDirectories.Push(Tuple.Create(childDirectory, depth + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the key for the visited sets: the full path with trailing separators removed, so
        /// "C:\V\A\" and "C:\V\A" give the same key. A blank path gives an empty key, and when
        /// GetFullPath throws, the raw path is trimmed instead.
        /// </summary>
        private static string NormalizeVaultPathKey(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Only the exception types accepted by IsFileSystemEnumerationException become an empty
        /// list; any other exception still propagates. A null pattern is read as "*".
        /// </summary>
        private static List<string> SafeGetFiles(string directoryPath, string searchPattern = "*")
        {
            try
            {
                return EnumerateVaultFileSystemEntries(directoryPath, searchPattern ?? "*", directoriesOnly: false);
            }
            catch (Exception ex) when (IsFileSystemEnumerationException(ex))
            {
                return new List<string>();
            }
        }

        private static List<string> SafeGetDirectories(string directoryPath)
        {
            try
            {
                return EnumerateVaultFileSystemEntries(directoryPath, "*", directoriesOnly: true);
            }
            catch (Exception ex) when (IsFileSystemEnumerationException(ex))
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Lists the full paths of entries in one folder that match searchPattern, returning either
        /// only folders or only files. A folder that does not exist, or a search that yields an
        /// invalid handle, gives an empty list.
        /// </summary>
        private static List<string> EnumerateVaultFileSystemEntries(string directoryPath, string searchPattern, bool directoriesOnly)
        {
            var results = new List<string>();
            if (!SafeDirectoryExists(directoryPath))
            {
                return results;
            }

            var searchScope = Path.Combine(directoryPath, string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern);
            var handle = FindFirstFile(searchScope, out var findData);
            if (handle == InvalidFindHandle)
            {
                return results;
            }

            try
            {
                do
                {
                    var entryName = findData.cFileName;
                    // The "." and ".." entries are skipped so that the walkers never revisit a
                    // parent. Inside a do-while loop, continue still jumps to the FindNextFile
                    // condition, so skipping an entry does not stall the loop.
                    if (string.IsNullOrEmpty(entryName) || entryName == "." || entryName == "..")
                    {
                        continue;
                    }

                    var attributes = (FileAttributes)findData.dwFileAttributes;
                    var isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;
                    if (directoriesOnly != isDirectory)
                    {
                        continue;
                    }

                    // Folders that are reparse points are left out, so the walkers never follow
                    // linked folders. A file that is a reparse point is kept.
                    if (isDirectory && (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        continue;
                    }

                    results.Add(Path.Combine(directoryPath, entryName));
                }
                while (FindNextFile(handle, out findData));
            }
            finally
            {
                // The handle is closed in finally, so it is released even when building a path
                // throws.
                FindClose(handle);
            }

            return results;
        }

        /// <summary>
        /// Returns true only when the attributes can be read and the reparse-point flag is clear.
        /// It does not check the directory flag, so an ordinary file also passes.
        /// </summary>
        private static bool IsTraversableVaultDirectory(string? directoryPath)
        {
            try
            {
                var attributes = GetFileAttributes(directoryPath);
                if (attributes == InvalidFileAttributes)
                {
                    return false;
                }

                return (attributes & FileAttributes.ReparsePoint) == 0;
            }
            catch (Exception ex) when (IsFileSystemEnumerationException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// These are the failures that the Safe helpers treat as an empty result. Any other
        /// exception type passes through them.
        /// </summary>
        private static bool IsFileSystemEnumerationException(Exception exception)
        {
            return exception is IOException
                   || exception is UnauthorizedAccessException
                   || exception is DirectoryNotFoundException
                   || exception is PathTooLongException
                   || exception is NotSupportedException
                   || exception is System.Security.SecurityException;
        }

        /// <summary>
        /// Reads the attributes directly and requires the directory flag, so a blank path, an
        /// unreadable path or a file path all give false. A linked folder passes this check, even
        /// though EnumerateVaultFileSystemEntries skips such folders when they appear as children.
        /// </summary>
        private static bool SafeDirectoryExists(string? directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return false;
            }

            var attributes = GetFileAttributes(directoryPath);
            return attributes != InvalidFileAttributes
                   && (attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is GB, and clamps negative
        /// input to 0. Bytes, and values of 10 or more, are shown without decimals; others get one.
        /// For example, 1536 gives "1.5 KB", 15360 gives "15 KB" and 512 gives "512 B", while
        /// larger sizes stay in GB, so 5 TB gives "5120 GB". Invariant culture keeps the decimal
        /// point the same in every interface language.
        /// </summary>
        private string FormatBytes(long totalBytes)
        {
            var culture = CultureInfo.InvariantCulture;
            var bytes = Math.Max(0L, totalBytes);
            var suffixes = new[] { "B", "KB", "MB", "GB" };
            var suffixIndex = 0;
            var value = (double)bytes;

            while (value >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                value /= 1024.0;
                suffixIndex++;
            }

            var format = value >= 10 || suffixIndex == 0 ? "0" : "0.0";
            return value.ToString(format, culture) + " " + suffixes[suffixIndex];
        }

        private ObservableCollection<VaultItem> BuildTrashSidebarItems()
        {
            // Every trash entry becomes a flat sidebar item with IsFolder false, even when it
            // holds a folder; IsDirectory only picks the glyph and the colour set. FullPath holds
            // the entry id rather than a path. IsTrashItem makes VaultItemContextMenu_Opened hide
            // the context menu for these items.
            return new ObservableCollection<VaultItem>(_vaultService.GetTrashEntries().Select(entry => new VaultItem
            {
                Name = entry.DisplayName,
                FullPath = entry.EntryId,
                RelativePath = entry.OriginalRelativePath,
                IsFolder = false,
                IsTrashItem = true,
                TrashEntryId = entry.EntryId,
                IconGlyph = entry.IsDirectory ? "\uE8B7" : "\uE8A5",
                IconFontFamily = "Segoe MDL2 Assets",
                IconBackground = entry.IsDirectory ? "#FFF0D9" : "#DDF4F2",
                IconForeground = entry.IsDirectory ? "#C77B1D" : "#157A6E",
                IconBorderBrush = entry.IsDirectory ? "#FFD6A1" : "#BFE7E1",
                SecondaryText = Tf("TrashDaysRemaining", entry.DaysRemaining),
                MetaSummary = entry.OriginalRelativePath
            }));
        }

        /// <summary>
        /// The order of these headers matches GetWeeklyPlannerDayTabs.
        /// </summary>
        private void UpdateWeeklyPlannerTabHeaders()
        {
            MondayTabItem.Header = T("WeekMonday");
            TuesdayTabItem.Header = T("WeekTuesday");
            WednesdayTabItem.Header = T("WeekWednesday");
            ThursdayTabItem.Header = T("WeekThursday");
            FridayTabItem.Header = T("WeekFriday");
            SaturdayTabItem.Header = T("WeekSaturday");
            SundayTabItem.Header = T("WeekSunday");
        }

        /// <summary>
        /// The week shown is the override, then the stored plan week, then, when that is still
        /// default, the week of today. The label runs from the start day to six days later, with
        /// month names in the localization culture.
        /// </summary>
        private void UpdateWeeklyPlannerWeekLabel(DateTime? weekStartOverride = null)
        {
            if (WeeklyPlannerWeekTextBlock == null)
            {
                return;
            }

            var weekStart = weekStartOverride ?? _currentWeeklyPlanWeekStart;
            if (weekStart == default)
            {
                weekStart = GetCurrentWeekStart(DateTime.Today);
            }

            var weekEnd = weekStart.AddDays(6);
            WeeklyPlannerWeekTextBlock.Text = string.Format(
                _localizationService.GetCulture(),
                "{0:dd MMM yyyy} - {1:dd MMM yyyy}",
                weekStart,
                weekEnd);
        }

        /// <summary>
        /// Any language code other than "en" or "az" is shown as Turkish.
        /// </summary>
        private string GetSelectedLanguageDisplayName()
        {
            return _localizationService.CurrentLanguageCode switch
            {
                "en" => T("English"),
                "az" => T("Azerbaijani"),
                _ => T("Turkish")
            };
        }

        private string GetSelectedLanguageShortCode()
        {
            return _localizationService.CurrentLanguageCode switch
            {
                "en" => "EN",
                "az" => "AZ",
                _ => "TR"
            };
        }

        /// <summary>
        /// Matches the theme code case-insensitively and returns the stored constant. A null or
        /// unknown code falls back to the gold theme, so callers can compare with == and switch on
        /// the constants.
        /// </summary>
        private string NormalizeThemeCode(string? themeCode)
        {
            if (string.Equals(themeCode, LightThemeCode, StringComparison.OrdinalIgnoreCase))
            {
                return LightThemeCode;
            }

            if (string.Equals(themeCode, DarkThemeCode, StringComparison.OrdinalIgnoreCase))
            {
                return DarkThemeCode;
            }

            return GoldThemeCode;
        }

        private string GetSelectedThemeDisplayName()
        {
            // The case labels are the theme code constants themselves, so the switch relies on
            // NormalizeThemeCode returning exactly one of them.
            return NormalizeThemeCode(_session?.ThemeCode) switch
            {
                LightThemeCode => T("LightTheme"),
                DarkThemeCode => T("DarkTheme"),
                _ => T("GoldTheme")
            };
        }

        /// <summary>
        /// Marks exactly one theme menu item as checked, because NormalizeThemeCode always yields
        /// one of the three codes. Each element is checked for null first.
        /// </summary>
        private void UpdateThemeMenuState()
        {
            var themeCode = NormalizeThemeCode(_session?.ThemeCode);
            var isGold = themeCode == GoldThemeCode;
            var isLight = themeCode == LightThemeCode;
            var isDark = themeCode == DarkThemeCode;

            if (ThemeButtonTextBlock != null)
            {
                ThemeButtonTextBlock.Text = GetSelectedThemeDisplayName();
            }

            if (ThemeButtonGlyphTextBlock != null)
            {
                // The glyph goes through gold first, then dark; anything left over, which can only
                // be light, gets the third glyph.
                ThemeButtonGlyphTextBlock.Text = isGold ? "✦" : isDark ? "☾" : "◐";
            }

            if (GoldThemeMenuItem != null)
            {
                GoldThemeMenuItem.IsChecked = isGold;
            }

            if (LightThemeMenuItem != null)
            {
                LightThemeMenuItem.IsChecked = isLight;
            }

            if (DarkThemeMenuItem != null)
            {
                DarkThemeMenuItem.IsChecked = isDark;
            }
        }

        private static Color ParseColor(string colorValue)
        {
            // The string is parsed by WPF's ColorConverter, and a value it cannot parse makes it
            // throw; nothing here catches that.
            return (Color)ColorConverter.ConvertFromString(colorValue);
        }

        /// <summary>
        /// Recolours a solid brush resource by putting a new brush under the same key. Replacing
        /// the dictionary entry makes elements that hold a dynamic resource reference repaint.
        /// Opacity and transforms are copied from the old brush. The method does nothing when the
        /// key is missing from the window's dictionary or does not hold a SolidColorBrush.
        /// </summary>
        private void SetSolidColorResource(string key, string colorValue)
        {
            if (this.Resources[key] is not SolidColorBrush sourceBrush)
            {
                return;
            }

            var brush = new SolidColorBrush(ParseColor(colorValue))
            {
                Opacity = sourceBrush.Opacity,
                Transform = sourceBrush.Transform?.CloneCurrentValue() ?? Transform.Identity,
                RelativeTransform = sourceBrush.RelativeTransform?.CloneCurrentValue() ?? Transform.Identity
            };
            this.Resources[key] = brush;
        }

        /// <summary>
        /// Recolours a gradient resource stop by stop, in index order, keeping every offset and the
        /// geometry. Extra colours are ignored, and stops without a colour keep their old one. With
        /// three stops and two colours, stops 0 and 1 change and stop 2 stays as it was.
        /// </summary>
        private void SetGradientResource(string key, params string[] colorValues)
        {
            if (this.Resources[key] is not LinearGradientBrush sourceBrush)
            {
                return;
            }

            var brush = new LinearGradientBrush
            {
                StartPoint = sourceBrush.StartPoint,
                EndPoint = sourceBrush.EndPoint,
                MappingMode = sourceBrush.MappingMode,
                SpreadMethod = sourceBrush.SpreadMethod,
                ColorInterpolationMode = sourceBrush.ColorInterpolationMode,
                Opacity = sourceBrush.Opacity,
                Transform = sourceBrush.Transform?.CloneCurrentValue() ?? Transform.Identity,
                RelativeTransform = sourceBrush.RelativeTransform?.CloneCurrentValue() ?? Transform.Identity
            };
            for (var index = 0; index < sourceBrush.GradientStops.Count; index++)
            {
                var sourceStop = sourceBrush.GradientStops[index];
                var stopColor = index < colorValues.Length
                    ? ParseColor(colorValues[index])
                    : sourceStop.Color;
                brush.GradientStops.Add(new GradientStop(stopColor, sourceStop.Offset));
            }
            this.Resources[key] = brush;
        }

        /// <summary>
        /// Rebuilds the ruled-line brush behind the planner editors with a new pen colour. It acts
        /// only when the resource is a DrawingBrush holding one GeometryDrawing of a LineGeometry.
        /// Line endpoints, pen thickness (1 when there is no pen), tiling and viewport are copied,
        /// so the line spacing stays the same.
        /// </summary>
        private void SetWeeklyPlannerLinesBrush(string colorValue)
        {
            if (this.Resources["WeeklyPlannerLinesBrush"] is not DrawingBrush sourceBrush ||
                sourceBrush.Drawing is not GeometryDrawing sourceDrawing ||
                sourceDrawing.Geometry is not LineGeometry sourceLine)
            {
                return;
            }

            var pen = new Pen(new SolidColorBrush(ParseColor(colorValue)), sourceDrawing.Pen?.Thickness ?? 1);
            var geometry = new LineGeometry(sourceLine.StartPoint, sourceLine.EndPoint);
            var drawing = new GeometryDrawing(Brushes.Transparent, pen, geometry);
            var brush = new DrawingBrush
            {
                Drawing = drawing,
                TileMode = sourceBrush.TileMode,
                Viewport = sourceBrush.Viewport,
                ViewportUnits = sourceBrush.ViewportUnits,
                Viewbox = sourceBrush.Viewbox,
                ViewboxUnits = sourceBrush.ViewboxUnits,
                Stretch = sourceBrush.Stretch,
                AlignmentX = sourceBrush.AlignmentX,
                AlignmentY = sourceBrush.AlignmentY,
                Opacity = sourceBrush.Opacity,
                Transform = sourceBrush.Transform?.CloneCurrentValue() ?? Transform.Identity,
                RelativeTransform = sourceBrush.RelativeTransform?.CloneCurrentValue() ?? Transform.Identity
            };
            // The planner editors hold a resource reference to this key, so replacing it recolours
            // all seven pages.
            this.Resources["WeeklyPlannerLinesBrush"] = brush;
        }

        /// <summary>
        /// The planner's day sections are named in Turkish in the "Haftalık Plan" template, in
        /// the tab order below, whatever the interface language.
        /// </summary>
        private static readonly string[] WeeklyPlannerDayNames = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

        /// <summary>
        /// The tab order must match WeeklyPlannerDayNames, because the two arrays are paired by
        /// index when loading and saving.
        /// </summary>
        private TabItem[] GetWeeklyPlannerDayTabs()
        {
            return new[] { MondayTabItem, TuesdayTabItem, WednesdayTabItem, ThursdayTabItem, FridayTabItem, SaturdayTabItem, SundayTabItem };
        }

        private static DateTime GetCurrentWeekStart(DateTime date)
        {
            // DayOfWeek counts from Sunday; shifting by six makes Monday 0 and Sunday 6.
            return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }

        /// <summary>
        /// Puts a fresh FormattedNoteEditor into each day tab and replaces whatever the tab held.
        /// Opening, saving and GetCurrentWeeklyPlannerEditor all cast tab content to this type, so
        /// this must run first.
        /// </summary>
        private void InitializeWeeklyPlannerEditors()
        {
            foreach (var tab in GetWeeklyPlannerDayTabs())
            {
                var editor = new FormattedNoteEditor
                {
                    FontSize = MapWeeklyPlannerFontDisplaySizeToActual(WeeklyPlannerDefaultFontSize),
                    FontFamily = new FontFamily("Georgia"),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(16, 8, 16, 8)
                };
                // The lined paper follows the theme, as ApplyTheme replaces this resource.
                editor.SetResourceReference(Control.BackgroundProperty, "WeeklyPlannerLinesBrush");
                // Like the background, the ink colour is taken by resource reference, so replacing
                // that resource updates every editor.
                editor.SetResourceReference(Control.ForegroundProperty, "WeeklyPlannerPremiumInkBrush");
                tab.Content = editor;
            }
        }

        private FormattedNoteEditor GetCurrentWeeklyPlannerEditor()
        {
            // When no tab is selected, the Monday editor is used.
            var tab = WeeklyPlannerTabControl.SelectedItem as TabItem ?? MondayTabItem;
            return (FormattedNoteEditor)tab.Content;
        }

        /// <summary>
        /// The body of a "## day" section: the lines after its heading up to the next heading.
        /// Returns false when the plan has no such section.
        /// </summary>
        private static bool FindWeeklyPlannerSection(List<string> lines, string dayName, out int bodyStart, out int bodyEnd)
        {
            // Only the first heading counts. It must read exactly "## " plus the day name, though
            // spaces around the whole line are ignored.
            var headingIndex = lines.FindIndex(line => line.Trim() == "## " + dayName);
            bodyStart = headingIndex + 1;
            bodyEnd = bodyStart;
            // The body stops at the next "# " or "## " line, so "### " subheadings stay inside the
            // day. For example, with lines "## Pazartesi", "a", "b", "## Salı" the body is "a" and
            // "b". A missing heading leaves both bounds at 0 and skips the loop.
            while (headingIndex >= 0 && bodyEnd < lines.Count && !lines[bodyEnd].StartsWith("# ") && !lines[bodyEnd].StartsWith("## "))
            {
                bodyEnd++;
            }

            return headingIndex >= 0;
        }

        /// <summary>
        /// Loads each day's section into its tab editor. A day without a section gets an empty
        /// editor. It then sets the plan's week and path, shows the overlay and saves the session.
        /// </summary>
        private void OpenWeeklyPlanner(string notePath)
        {
            // Line endings are normalized first; otherwise splitting on '\n' would leave a
            // carriage return at the end of each body line.
            var lines = File.ReadAllText(notePath).Replace("\r\n", "\n").Split('\n').ToList();
            var tabs = GetWeeklyPlannerDayTabs();
            for (var index = 0; index < tabs.Length; index++)
            {
                var body = FindWeeklyPlannerSection(lines, WeeklyPlannerDayNames[index], out var bodyStart, out var bodyEnd)
                    ? string.Join("\n", lines.GetRange(bodyStart, bodyEnd - bodyStart)).Trim('\n')
                    : string.Empty;
                ((FormattedNoteEditor)tabs[index].Content).LoadMarkup(body);
            }

            // The week comes from the "Haftalık Plan yyyy-MM-dd" name; a plan named otherwise
            // (found by its tag) is shown as this week's.
            var name = Path.GetFileNameWithoutExtension(notePath);
            // The last ten characters of the file name must parse exactly as yyyy-MM-dd, which is
            // the form OpenCurrentWeeklyPlanner writes.
            _currentWeeklyPlanWeekStart = name.Length >= 10 && DateTime.TryParseExact(
                name.Substring(name.Length - 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var weekStart)
                ? weekStart
                : GetCurrentWeekStart(DateTime.Today);
            // SaveWeeklyPlanner writes to this path, so it has to be set before the overlay can be
            // saved or closed.
            _currentWeeklyPlanPath = notePath;
            UpdateWeeklyPlannerWeekLabel();
            // The preview is a native browser window that would be drawn over the overlay.
            PreviewBrowser.Visibility = Visibility.Hidden;
            WeeklyPlannerOverlay.Visibility = Visibility.Visible;
            SaveSession();
        }

        /// <summary>
        /// Opens this week's plan, named from the week's Monday in invariant yyyy-MM-dd form, at
        /// the vault root. When no such file exists, it is created from the "Haftalık Plan"
        /// template. First throws when no template has that exact name.
        /// </summary>
        private void OpenCurrentWeeklyPlanner()
        {
            var planName = "Haftalık Plan " + GetCurrentWeekStart(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var planPath = Path.Combine(_vaultService.RootPath, planName + ".md");
            if (!File.Exists(planPath))
            {
                planPath = _vaultService.CreateNote(
                    _vaultService.RootPath,
                    planName,
                    _vaultService.GetTemplates().First(template => template.Name == "Haftalık Plan"));
            }

            // The path that CreateNote returns is the one opened.
            OpenWeeklyPlanner(planPath);
        }

        private void WeeklyPlanButton_Click(object sender, RoutedEventArgs e)
        {
            OpenCurrentWeeklyPlanner();
        }

        /// <summary>
        /// Each day's editor replaces the body of its "## day" section; the other sections stay
        /// as they are, and a missing day section is added at the end.
        /// </summary>
        private void SaveWeeklyPlanner()
        {
            // If the plan file is gone, saving starts from empty content, so every day section is
            // added at the end.
            var content = File.Exists(_currentWeeklyPlanPath) ? File.ReadAllText(_currentWeeklyPlanPath) : string.Empty;
            var lines = content.Replace("\r\n", "\n").Split('\n').ToList();
            var tabs = GetWeeklyPlannerDayTabs();
            for (var index = 0; index < tabs.Length; index++)
            {
                // One empty line is added after each body. Loading trims blank lines from the
                // edges and saving adds exactly one back, so opening and saving a plan leaves its
                // spacing the same.
                var body = ((FormattedNoteEditor)tabs[index].Content).MarkupText.Replace("\r\n", "\n").Split('\n').ToList();
                body.Add(string.Empty);
                // The section is searched again for each day on the already edited list, so line
                // positions shifted by earlier replacements are never reused.
                if (FindWeeklyPlannerSection(lines, WeeklyPlannerDayNames[index], out var bodyStart, out var bodyEnd))
                {
                    lines.RemoveRange(bodyStart, bodyEnd - bodyStart);
                    lines.InsertRange(bodyStart, body);
                }
                else
                {
                    lines.Add("## " + WeeklyPlannerDayNames[index]);
                    lines.AddRange(body);
                }
            }

            // The lines are joined with "\n" alone, so CRLF endings in the original file are not
            // kept in the saved text.
            _vaultService.SaveNote(_currentWeeklyPlanPath, string.Join("\n", lines));
            StatusTextBlock.Text = T("WeeklyPlanSaved");
        }

        private void SaveWeeklyPlannerButton_Click(object sender, RoutedEventArgs e)
        {
            SaveWeeklyPlanner();
        }

        /// <summary>
        /// Saving comes first. If it throws, the overlay stays open and the preview stays hidden.
        /// Afterwards the visibility changes made by OpenWeeklyPlanner are reversed.
        /// </summary>
        private void CloseWeeklyPlannerButton_Click(object sender, RoutedEventArgs e)
        {
            SaveWeeklyPlanner();
            WeeklyPlannerOverlay.Visibility = Visibility.Collapsed;
            PreviewBrowser.Visibility = Visibility.Visible;
            SaveSession();
        }

        private void WeeklyPlannerStylesButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the planner font styles card between shown and collapsed.
            WeeklyPlannerFontStylesCard.Visibility = WeeklyPlannerFontStylesCard.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }
}
