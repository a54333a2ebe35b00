/*
 * Runs the main window's note workspace. It applies one of three color palettes, loads the vault
 * sidebar, and switches the editor between an editable note, a read-only trash page or entry, and
 * a blank start. Most paths end the same way: markup is loaded into the editor and its undo
 * history reset, the title, tag and metadata blocks are filled, the HTML preview is rendered,
 * visibility and header buttons are updated, the session is written and the window is retitled.
 * The shared fields _workspaceViewMode, _currentNotePath, _currentTrashEntryId and _isDirty decide
 * what SaveSession stores, what the refresh paths reopen and whether a note must be saved before
 * it is left. Callers that switch away stop when SaveCurrentNote returns false. Timers drive
 * autosave, a debounced panel refresh from unsaved text, and link suggestions, and a command
 * palette overlay searches the vault and dispatches named commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NotDefteri.Controls;
using NotDefteri.Models;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets every theme brush resource, then the window colors, the menu and settings state, an
        /// optional status message, and finally the session. The normalized code is stored on
        /// _session before the switch, so the SaveSession at the end persists the code that was
        /// actually applied.
        /// </summary>
        private void ApplyTheme(string themeCode, bool announceChange)
        {
            var normalizedThemeCode = NormalizeThemeCode(themeCode);
            _session.ThemeCode = normalizedThemeCode;

            // The three branches set the same 26 solid keys, 13 gradient keys and the planner line
            // brush, so no key keeps a value from the previous theme. Any normalized code other
            // than the light or dark code falls to the default palette. A new key must be added to
            // all three branches.
            switch (normalizedThemeCode)
            {
                case LightThemeCode:
                    SetSolidColorResource("AppBg", "#EDF4F8");
                    SetSolidColorResource("PanelBg", "#FFFFFF");
                    SetSolidColorResource("PanelMuted", "#F7FAFC");
                    SetSolidColorResource("PanelBorder", "#DDE5EE");
                    SetSolidColorResource("TextPrimary", "#314251");
                    SetSolidColorResource("TextMuted", "#7F93A6");
                    SetSolidColorResource("AccentBrush", "#2C6FB2");
                    SetSolidColorResource("AccentSoft", "#DCEAF8");
                    SetSolidColorResource("SelectedBg", "#D7E7F8");
                    SetSolidColorResource("HoverBg", "#EEF5FC");
                    SetSolidColorResource("EditorPaper", "#FFFFFF");
                    SetSolidColorResource("BrandInk", "#2F404E");
                    SetSolidColorResource("BrandGold", "#2C6FB2");
                    SetSolidColorResource("DangerBrush", "#E56B74");
                    SetSolidColorResource("DangerSoft", "#FFF3F5");
                    SetSolidColorResource("DangerBorder", "#F2CCD2");
                    SetSolidColorResource("PrimaryActionBackground", "#C5DEF7");
                    SetSolidColorResource("PrimaryActionBorder", "#C5DEF7");
                    SetSolidColorResource("PrimaryActionForeground", "#2C6FB2");
                    SetSolidColorResource("AccentActionForeground", "#FFFFFF");
                    SetSolidColorResource("WeeklyPlannerPrimaryButtonForeground", "#244A77");
                    SetSolidColorResource("WeeklyPlannerGoldBorderBrush", "#D9E4EE");
                    SetSolidColorResource("WeeklyPlannerGoldEdgeBrush", "#80A8D5");
                    SetSolidColorResource("WeeklyPlannerPremiumInkBrush", "#314251");
                    SetSolidColorResource("WeeklyPlannerMutedInkBrush", "#7F93A6");
                    SetSolidColorResource("OverlayScrimBrush", "#7FDCE9F3");
                    // Gradient resources take two or three colors each. Each branch passes the
                    // same color count per key as the other branches.
                    SetGradientResource("EditorGlow", "#FFFFFF", "#F5F9FD");
                    SetGradientResource("WeeklyPlannerOverlayGradient", "#FCFEFF", "#F6FAFD", "#EEF4F8");
                    SetGradientResource("WeeklyPlannerHeaderGradient", "#FFFFFF", "#F7FAFD", "#EEF4F8");
                    SetGradientResource("WeeklyPlannerCardGradient", "#FFFFFF", "#F8FBFD");
                    SetGradientResource("WeeklyPlannerButtonGradient", "#FFFFFF", "#F4F8FC");
                    SetGradientResource("WeeklyPlannerButtonHoverGradient", "#EEF5FC", "#E1ECF8");
                    SetGradientResource("WeeklyPlannerButtonPressedGradient", "#D9E7F7", "#C5D9EF");
                    SetGradientResource("WeeklyPlannerPrimaryButtonGradient", "#C7DEF7", "#A8C9EC", "#7EA9D9");
                    SetGradientResource("WeeklyPlannerPrimaryButtonHoverGradient", "#D9E8FA", "#B8D5F2", "#89B0DD");
                    SetGradientResource("WeeklyPlannerTabIdleGradient", "#FFFFFF", "#F4F8FC");
                    SetGradientResource("WeeklyPlannerTabSelectedGradient", "#DEECFA", "#C5DCF2");
                    SetGradientResource("WeeklyPlannerTabBarGradient", "#FDFEFF", "#F3F8FC", "#EAF1F7");
                    SetGradientResource("WeeklyPlannerEditorSurfaceGradient", "#FFFFFF", "#FBFCFE");
                    SetWeeklyPlannerLinesBrush("#DCE7F0");
                    break;

                case DarkThemeCode:
                    SetSolidColorResource("AppBg", "#151719");
                    SetSolidColorResource("PanelBg", "#1D1F23");
                    SetSolidColorResource("PanelMuted", "#23262B");
                    SetSolidColorResource("PanelBorder", "#2F333A");
                    SetSolidColorResource("TextPrimary", "#F2F5F7");
                    SetSolidColorResource("TextMuted", "#9AA5B1");
                    SetSolidColorResource("AccentBrush", "#86B0E3");
                    SetSolidColorResource("AccentSoft", "#2A3B55");
                    SetSolidColorResource("SelectedBg", "#30435E");
                    SetSolidColorResource("HoverBg", "#292D33");
                    SetSolidColorResource("EditorPaper", "#1A1D21");
                    SetSolidColorResource("BrandInk", "#F2F5F7");
                    SetSolidColorResource("BrandGold", "#F2F5F7");
                    SetSolidColorResource("DangerBrush", "#FF8A95");
                    SetSolidColorResource("DangerSoft", "#3A2326");
                    SetSolidColorResource("DangerBorder", "#6B3C46");
                    SetSolidColorResource("PrimaryActionBackground", "#BFD8F6");
                    SetSolidColorResource("PrimaryActionBorder", "#BFD8F6");
                    SetSolidColorResource("PrimaryActionForeground", "#274F80");
                    SetSolidColorResource("AccentActionForeground", "#1A1D21");
                    SetSolidColorResource("WeeklyPlannerPrimaryButtonForeground", "#F2F5F7");
                    SetSolidColorResource("WeeklyPlannerGoldBorderBrush", "#3B4048");
                    SetSolidColorResource("WeeklyPlannerGoldEdgeBrush", "#7EA8D9");
                    SetSolidColorResource("WeeklyPlannerPremiumInkBrush", "#EEF2F6");
                    SetSolidColorResource("WeeklyPlannerMutedInkBrush", "#9EABB8");
                    SetSolidColorResource("OverlayScrimBrush", "#A0101216");
                    SetGradientResource("EditorGlow", "#22262B", "#171A1D");
                    SetGradientResource("WeeklyPlannerOverlayGradient", "#1C1F23", "#17191D", "#14161A");
                    SetGradientResource("WeeklyPlannerHeaderGradient", "#23272C", "#1D2025", "#181B1F");
                    SetGradientResource("WeeklyPlannerCardGradient", "#20242A", "#181B20");
                    SetGradientResource("WeeklyPlannerButtonGradient", "#262A30", "#20242A");
                    SetGradientResource("WeeklyPlannerButtonHoverGradient", "#2E3844", "#33465B");
                    SetGradientResource("WeeklyPlannerButtonPressedGradient", "#34475D", "#406383");
                    SetGradientResource("WeeklyPlannerPrimaryButtonGradient", "#3E618B", "#314C70", "#263A56");
                    SetGradientResource("WeeklyPlannerPrimaryButtonHoverGradient", "#4A739F", "#3A5C84", "#2C4669");
                    SetGradientResource("WeeklyPlannerTabIdleGradient", "#25292E", "#1F2328");
                    SetGradientResource("WeeklyPlannerTabSelectedGradient", "#2F4763", "#5579A5");
                    SetGradientResource("WeeklyPlannerTabBarGradient", "#22262B", "#1B1F23", "#171A1E");
                    SetGradientResource("WeeklyPlannerEditorSurfaceGradient", "#1A1D22", "#15181C");
                    SetWeeklyPlannerLinesBrush("#333841");
                    break;

                default:
                    SetSolidColorResource("AppBg", "#F7EEDC");
                    SetSolidColorResource("PanelBg", "#FFF9EF");
                    SetSolidColorResource("PanelMuted", "#FCF4E7");
                    SetSolidColorResource("PanelBorder", "#E7D5B4");
                    SetSolidColorResource("TextPrimary", "#372E24");
                    SetSolidColorResource("TextMuted", "#9A7F5A");
                    SetSolidColorResource("AccentBrush", "#B58532");
                    SetSolidColorResource("AccentSoft", "#F7E7C6");
                    SetSolidColorResource("SelectedBg", "#FBEFD6");
                    SetSolidColorResource("HoverBg", "#FFF6E7");
                    SetSolidColorResource("EditorPaper", "#FFFDF8");
                    SetSolidColorResource("BrandInk", "#332A20");
                    SetSolidColorResource("BrandGold", "#B98534");
                    SetSolidColorResource("DangerBrush", "#D86D6D");
                    SetSolidColorResource("DangerSoft", "#FFF1F1");
                    SetSolidColorResource("DangerBorder", "#F0C9C9");
                    SetSolidColorResource("PrimaryActionBackground", "#B27B23");
                    SetSolidColorResource("PrimaryActionBorder", "#B27B23");
                    SetSolidColorResource("PrimaryActionForeground", "#1F1710");
                    SetSolidColorResource("AccentActionForeground", "#1F1710");
                    SetSolidColorResource("WeeklyPlannerPrimaryButtonForeground", "#1F1710");
                    SetSolidColorResource("WeeklyPlannerGoldBorderBrush", "#E1C28A");
                    SetSolidColorResource("WeeklyPlannerGoldEdgeBrush", "#BE8F3A");
                    SetSolidColorResource("WeeklyPlannerPremiumInkBrush", "#3B2916");
                    SetSolidColorResource("WeeklyPlannerMutedInkBrush", "#8F6F3C");
                    SetSolidColorResource("OverlayScrimBrush", "#80EEDFC2");
                    SetGradientResource("EditorGlow", "#FFFDF8", "#FFF5E5");
                    SetGradientResource("WeeklyPlannerOverlayGradient", "#FFF9EE", "#FFF4DE", "#FFFFFCF6");
                    SetGradientResource("WeeklyPlannerHeaderGradient", "#FFFFFCF5", "#FFF6E4", "#F4DEB1");
                    SetGradientResource("WeeklyPlannerCardGradient", "#FFFFFEFB", "#FFF9EE");
                    SetGradientResource("WeeklyPlannerButtonGradient", "#FFFFFBF2", "#FFF3DE");
                    SetGradientResource("WeeklyPlannerButtonHoverGradient", "#FFFFF3D9", "#F8E1B5");
                    SetGradientResource("WeeklyPlannerButtonPressedGradient", "#F6DFB0", "#E8C47B");
                    SetGradientResource("WeeklyPlannerPrimaryButtonGradient", "#D6A14A", "#B87F2B", "#936018");
                    SetGradientResource("WeeklyPlannerPrimaryButtonHoverGradient", "#E0B05B", "#C18A32", "#9D6720");
                    SetGradientResource("WeeklyPlannerTabIdleGradient", "#FFFFFBF3", "#FFF5E3");
                    SetGradientResource("WeeklyPlannerTabSelectedGradient", "#FFF4D6", "#EFC97F");
                    SetGradientResource("WeeklyPlannerTabBarGradient", "#FFFFFCF6", "#FFF5E2", "#F7E2B7");
                    SetGradientResource("WeeklyPlannerEditorSurfaceGradient", "#FFFFFEFC", "#FFF9F0");
                    SetWeeklyPlannerLinesBrush("#E6D0A9");
                    break;
            }

            // These are read back from Resources after the switch, so they pick up the brushes
            // just written. A resource that is not a Brush leaves the property null.
            Background = Resources["AppBg"] as System.Windows.Media.Brush;
            Foreground = Resources["TextPrimary"] as System.Windows.Media.Brush;

            UpdateThemeMenuState();
            UpdateSettingsView();

            // Startup and other silent callers pass false. The palette is still applied and saved,
            // but the status line is left alone.
            if (announceChange)
            {
                StatusTextBlock.Text = Tf("ThemeChanged", GetSelectedThemeDisplayName());
            }

            SaveSession();
        }

        private void ClearWindowIcon()
        {
            Icon = null;
        }

        /// <summary>
        /// The palette dispatches on these names as exact strings in
        /// CommandPaletteListBox_SelectionChanged. Renaming an entry needs the matching case there.
        /// The "Yeni ..." template entries have no case of their own and reach the default branch,
        /// which looks up a template by name.
        /// </summary>
        private List<CommandEntry> BuildCommandEntries()
        {
            return new List<CommandEntry>
            {
                new CommandEntry { Name = "Yeni Not" },
                new CommandEntry { Name = "Yeni Konu" },
                new CommandEntry { Name = "Yeni Haftalık Plan" },
                new CommandEntry { Name = "Hızlı Not" },
                new CommandEntry { Name = "Yeni Ders Notu" },
                new CommandEntry { Name = "Yeni Konu Özeti" },
                new CommandEntry { Name = "Yeni Öğrenme Günlüğü" },
                new CommandEntry { Name = "Yeni Araştırma Notu" },
                new CommandEntry { Name = "Odak Modunu Değiştir" },
                new CommandEntry { Name = "Önizlemeyi Değiştir" },
                new CommandEntry { Name = "Kasayı Yenile" },
                new CommandEntry { Name = "HTML Dışa Aktar" },
            };
        }

        /// <summary>
        /// Builds at most 15 font names. Installed fonts from the preferred list come first, in
        /// list order, and the remaining slots are filled from the system font list in its own
        /// order.
        /// </summary>
        private IReadOnlyList<string> BuildModernFontPresets()
        {
            var preferredFonts = new[]
            {
                "Bahnschrift",
                "Times New Roman",
                "Georgia",
                "Palatino Linotype",
                "Book Antiqua",
                "Garamond",
                "Cambria",
                "Segoe UI",
                "Trebuchet MS",
                "Verdana",
                "Century Gothic",
                "Franklin Gothic Medium",
                "Consolas",
                "Courier New",
                "Sitka Text",
                "Constantia",
                "Candara",
                "Leelawadee UI",
                "Arial",
                "Tahoma"
            };

            // Font families with blank source names are dropped, so they are neither counted
            // toward 15 nor offered.
            var systemFonts = System.Windows.Media.Fonts.SystemFontFamilies
                .Select(fontFamily => fontFamily.Source)
                .Where(fontName => !string.IsNullOrWhiteSpace(fontName))
                .ToList();

            // Both sets compare without case, so "arial" from the system list is treated as
            // installed "Arial" and is not added twice.
            var installedFonts = new HashSet<string>(systemFonts, StringComparer.OrdinalIgnoreCase);
            var enabledFonts = new List<string>();
            var selectedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var font in preferredFonts)
            {
                if (!installedFonts.Contains(font))
                {
                    continue;
                }

                if (selectedFonts.Add(font))
                {
                    enabledFonts.Add(font);
                }

                // Example: if 16 preferred fonts are installed, the 15th one returns here and the
                // system loop never runs. If only 9 are installed, the second loop adds 6 more.
                if (enabledFonts.Count == 15)
                {
                    return enabledFonts;
                }
            }

            // When fewer than 15 distinct names exist in total, the list returned is shorter.
            foreach (var font in systemFonts)
            {
                if (selectedFonts.Add(font))
                {
                    enabledFonts.Add(font);
                }

                if (enabledFonts.Count == 15)
                {
                    break;
                }
            }

            return enabledFonts;
        }

        /// <summary>
        /// Reloads the sidebar items, header, footer and tag filter, and refreshes open search
        /// results. In trash mode it also redraws or reopens the trash page, which makes it the
        /// common reload step for the mode switches below.
        /// </summary>
        private void RefreshVault()
        {
            // Trash mode fills the tree with trash entries instead of the vault folders. Every
            // other mode, Settings included, shows the vault tree.
            _vaultItems = _workspaceViewMode == WorkspaceViewMode.Trash
                ? BuildTrashSidebarItems()
                : _vaultService.LoadTree();

            VaultTreeView.ItemsSource = _vaultItems;
            UpdateSidebarHeaderTitle();
            UpdatePrimarySidebarAction();

            // The current note's structure is attached only to the vault tree; trash items have no
            // note below them.
            if (_workspaceViewMode != WorkspaceViewMode.Trash)
            {
                AttachCurrentNoteStructure();
            }

            UpdateSidebarFooterButtons();
            // The tags always come from the vault, even in trash mode. The first filter entry
            // stands for all tags, which RefreshSearchResults relies on by treating index 0 as no
            // filter.
            var allTags = _vaultService.GetAllTags();
            var tagFilters = new List<string> { T("AllTags") };
            tagFilters.AddRange(allTags);
            TagFilterComboBox.ItemsSource = tagFilters;

            // A new ItemsSource can leave nothing selected; index 0 then falls back to all tags.
            // The change fires TagFilterComboBox_SelectionChanged.
            if (TagFilterComboBox.SelectedItem == null)
            {
                TagFilterComboBox.SelectedIndex = 0;
            }

            TagSummaryTextBlock.Text = allTags.Count == 0
                ? T("NoTagsYet")
                : string.Join("   ", allTags);

            // Results are recomputed only while the list is shown. A closed palette gets fresh
            // results from OpenCommandPalette.
            if (SearchResultsListBox != null && SearchResultsListBox.IsVisible)
            {
                RefreshSearchResults();
            }

            UpdateWindowTitle();

            // An open trash entry stays open only if its id is still among the loaded items.
            // Otherwise RenderTrashView shows the list and clears the id, so a restored or purged
            // entry does not stay on screen.
            if (_workspaceViewMode == WorkspaceViewMode.Trash)
            {
                if (!string.IsNullOrWhiteSpace(_currentTrashEntryId) &&
                    _vaultItems.Any(item => item.IsTrashItem && string.Equals(item.TrashEntryId, _currentTrashEntryId, StringComparison.Ordinal)))
                {
                    OpenTrashEntry(_currentTrashEntryId);
                }
                else
                {
                    RenderTrashView();
                }
            }

            // Runs last, so the settings view sees the vault items, tags and mode set above.
            UpdateSettingsView();
        }

        /// <summary>
        /// Reloads the sidebar and then redraws whatever the current mode shows, ending with the
        /// same refreshed status in every mode. The palette's "Kasayı Yenile" command uses it.
        /// </summary>
        private void RefreshWorkspaceView()
        {
            RefreshVault();

            switch (_workspaceViewMode)
            {
                case WorkspaceViewMode.Settings:
                    RenderSettingsView();
                    StatusTextBlock.Text = T("ViewRefreshed");
                    break;
                case WorkspaceViewMode.Trash:
                    // RefreshVault has already reopened a trash entry that is still there.
                    if (string.IsNullOrWhiteSpace(_currentTrashEntryId))
                    {
                        RenderTrashView();
                    }

                    StatusTextBlock.Text = T("ViewRefreshed");
                    break;
                default:
                    // The note is reopened from disk only if it still exists. Unsaved editor text
                    // is saved first, so the reload does not replace it with the file contents.
                    if (!string.IsNullOrWhiteSpace(_currentNotePath) && File.Exists(_currentNotePath))
                    {
                        OpenNote(_currentNotePath, true);
                    }

                    StatusTextBlock.Text = T("ViewRefreshed");
                    break;
            }
        }

        /// <summary>
        /// Decides what the editor shows at launch from the loaded session.
        /// </summary>
        private void RestoreSessionSelection()
        {
            // With reopening turned off, the stored path is ignored and the blank start is shown.
            if (!_session.ReopenLastNoteOnLaunch)
            {
                ClearEditorState();
                return;
            }

            if (!string.IsNullOrWhiteSpace(_session.CurrentNotePath) && File.Exists(_session.CurrentNotePath))
            {
                // A stored weekly plan path opens the planner over a blank editor, not as a note
                // in the editor.
                if (_vaultService.IsWeeklyPlannerNotePath(_session.CurrentNotePath))
                {
                    ClearEditorState();
                    OpenWeeklyPlanner(_session.CurrentNotePath);
                }
                else
                {
                    // false: nothing is open yet, so there is nothing to save before loading.
                    OpenNote(_session.CurrentNotePath, false);
                }
                return;
            }

            // A missing file, such as one deleted since the last run, also gives the blank start.
            ClearEditorState();
        }

        /// <summary>
        /// Resets to an editable, empty note view with no file behind it. The mode is forced back
        /// to Note and the note path, trash id and dirty flag are cleared, so SaveSession and
        /// UpdateWindowTitle treat the workspace as having no open note.
        /// </summary>
        private void ClearEditorState()
        {
            _workspaceViewMode = WorkspaceViewMode.Note;
            _currentNotePath = string.Empty;
            _currentTrashEntryId = string.Empty;
            _isDirty = false;
            // The autosave timer is stopped before the path is gone, so a pending tick does not
            // try to save.
            AutosaveStop();
            LoadEditorMarkup(string.Empty);
            ResetEditorUndoHistory();
            _lastEditorActionKind = EditorActionKind.None;
            // Writable again after a read-only trash or utility page, so typing can begin right
            // away.
            EditorTextBox.IsReadOnly = false;
            CurrentNoteTitleTextBlock.Text = T("NoNoteTitle");
            CurrentTagsTextBlock.Text = T("CreateFirstTopic");
            CurrentNotePathTextBlock.Text = T("CleanStart");
            VisibleNoteTitleTextBlock.Text = T("NoNoteTitle");
            VisibleNoteMetaTextBlock.Text = T("CleanStart");
            VisibleNoteStatsTextBlock.Text = T("NoStats");
            // These counters are filled directly rather than through UpdateVisibleNoteHeader,
            // because no document exists to count.
            VisibleNoteWordsTextBlock.Text = _localizationService.CurrentLanguageCode == "en" ? "0 words" : "0 kelime";
            VisibleNoteLinksTextBlock.Text = _localizationService.CurrentLanguageCode == "en" ? "0 links" : "0 bağlantı";
            VisibleNoteTagsTextBlock.Text = _localizationService.CurrentLanguageCode == "en" ? "0 tags" : "0 etiket";
            OutlineListBox.ItemsSource = null;
            BacklinksListBox.ItemsSource = null;
            VersionHistoryListBox.ItemsSource = null;
            MetadataTextBlock.Text = string.Empty;
            MetricsTextBlock.Text = T("NoMetrics");
            StatusTextBlock.Text = T("Ready");
            UpdateWorkspaceSurfaceVisibility();
            UpdateSidebarHeaderTitle();
            UpdatePrimarySidebarAction();
            UpdateHeaderActionButtons();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Shows a generated page, such as the trash list, as a read-only note with no file. It
        /// leaves _workspaceViewMode unchanged, so the caller sets the mode first. content may be
        /// null and is then treated as empty.
        /// </summary>
        private void RenderWorkspaceUtilityView(string title, string meta, string description, string content)
        {
            _currentNotePath = string.Empty;
            _currentTrashEntryId = string.Empty;
            _isDirty = false;
            AutosaveStop();
            LoadEditorMarkup(content ?? string.Empty);
            ResetEditorUndoHistory();
            _lastEditorActionKind = EditorActionKind.None;
            EditorTextBox.IsReadOnly = true;

            CurrentNoteTitleTextBlock.Text = title;
            CurrentTagsTextBlock.Text = meta;
            CurrentNotePathTextBlock.Text = description;
            VisibleNoteTitleTextBlock.Text = title;
            VisibleNoteMetaTextBlock.Text = meta;
            VisibleNoteStatsTextBlock.Text = T("NoStats");
            // "-" marks the counters as not applicable. A real note shows numbers from
            // UpdateVisibleNoteHeader.
            VisibleNoteWordsTextBlock.Text = "-";
            VisibleNoteLinksTextBlock.Text = "-";
            VisibleNoteTagsTextBlock.Text = "-";
            OutlineListBox.ItemsSource = null;
            BacklinksListBox.ItemsSource = null;
            VersionHistoryListBox.ItemsSource = null;
            MetadataTextBlock.Text = description;
            MetricsTextBlock.Text = T("NoMetrics");

            // The preview is rendered from a temporary document built from the page text;
            // ModifiedAt is simply the current time.
            var previewDocument = new NoteDocument
            {
                Title = title,
                Content = content ?? string.Empty,
                ModifiedAt = DateTime.Now
            };

            RenderPreview(previewDocument);
            UpdateWorkspaceSurfaceVisibility();
            UpdatePrimarySidebarAction();
            UpdateHeaderActionButtons();
            // Trash and Settings callers reach here outside the Note mode, so SaveSession keeps
            // the stored note path and does not store the empty one set above.
            SaveSession();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Leaves Trash or Settings for the notes view. With restoreLastNote true, the last note
        /// opened this run is shown again.
        /// </summary>
        private void ShowNotesView(bool restoreLastNote = true)
        {
            // Unsaved edits are saved silently. If that fails, the switch stops and the user stays
            // where they were with the text intact.
            if (_isDirty && !string.IsNullOrWhiteSpace(_currentNotePath) && !SaveCurrentNote(true))
            {
                return;
            }

            _workspaceViewMode = WorkspaceViewMode.Note;
            _currentTrashEntryId = string.Empty;
            // The mode is set before the refresh, so the sidebar is loaded as the vault tree
            // rather than the trash list.
            RefreshVault();

            if (restoreLastNote && !string.IsNullOrWhiteSpace(_lastOpenedNotePath) && File.Exists(_lastOpenedNotePath))
            {
                // A weekly plan is not reopened here; the editor stays blank instead.
                if (_vaultService.IsWeeklyPlannerNotePath(_lastOpenedNotePath))
                {
                    ClearEditorState();
                }
                else
                {
                    // false, since any pending edits were saved at the top of this method.
                    OpenNote(_lastOpenedNotePath, false);
                }
            }
            else
            {
                ClearEditorState();
            }

            UpdateWorkspaceSurfaceVisibility();

            StatusTextBlock.Text = T("NotesStatus");
        }

        /// <summary>
        /// Switches to the trash list. Unsaved edits are saved first, and a failed save cancels the
        /// switch.
        /// </summary>
        private void ShowTrashView()
        {
            if (_isDirty && !string.IsNullOrWhiteSpace(_currentNotePath) && !SaveCurrentNote(true))
            {
                return;
            }

            // The mode and the cleared entry id must be in place before RefreshVault, which then
            // loads trash items and finds no open entry to reopen.
            _workspaceViewMode = WorkspaceViewMode.Trash;
            _currentTrashEntryId = string.Empty;
            RefreshVault();
            UpdatePrimarySidebarAction();
            RenderTrashView();
            StatusTextBlock.Text = T("TrashStatus");
        }

        /// <summary>
        /// Builds the trash overview as Markdown and shows it through RenderWorkspaceUtilityView.
        /// The page has a "# " title, an info line, and for each entry a "## " heading with three
        /// bullets: original path, local deletion time and days remaining. With no entries, a
        /// single empty-trash line follows the info.
        /// </summary>
        private void RenderTrashView()
        {
            var entries = _vaultService.GetTrashEntries();
            // The entry id is cleared, so footer and header buttons are updated for the list and
            // not for a single entry.
            _currentTrashEntryId = string.Empty;
            UpdateSidebarFooterButtons();
            UpdateSidebarHeaderTitle();
            UpdateHeaderActionButtons();

            var builder = new StringBuilder();
            builder.AppendLine("# " + T("Trash"));
            builder.AppendLine();
            builder.AppendLine(T("TrashInfo"));
            builder.AppendLine();

            if (entries.Count == 0)
            {
                builder.AppendLine(T("TrashEmpty"));
            }
            else
            {
                foreach (var entry in entries)
                {
                    builder.AppendLine("## " + entry.DisplayName);
                    builder.AppendLine("- " + Tf("TrashOriginalPath", entry.OriginalRelativePath));
                    // Deletion times are stored in UTC and converted to local time only for
                    // display.
                    builder.AppendLine("- " + Tf("TrashDeletedAt", entry.DeletedAtUtc.ToLocalTime()));
                    builder.AppendLine("- " + Tf("TrashDaysRemaining", entry.DaysRemaining));
                    builder.AppendLine();
                }
            }

            RenderWorkspaceUtilityView(
                T("Trash"),
                Tf("TrashMeta", entries.Count),
                T("TrashInfo"),
                builder.ToString());
        }

        /// <summary>
        /// Shows a deleted note read-only, with its deletion details in place of tags and path.
        /// </summary>
        private void OpenTrashEntry(string entryId)
        {
            var entry = _vaultService.GetTrashEntry(entryId);
            var document = _vaultService.LoadTrashEntry(entryId);
            // Both the entry's metadata and its content must load. If either is missing, the list
            // is shown again and the id is cleared.
            if (entry == null || document == null)
            {
                RenderTrashView();
                return;
            }

            // The note path is emptied, so SaveSession, UpdateWindowTitle and the save paths treat
            // nothing as an editable file.
            _workspaceViewMode = WorkspaceViewMode.Trash;
            _currentTrashEntryId = entryId;
            _currentNotePath = string.Empty;
            _isDirty = false;
            AutosaveStop();
            LoadEditorMarkup(document.Content);
            ResetEditorUndoHistory();
            _lastEditorActionKind = EditorActionKind.None;
            EditorTextBox.IsReadOnly = true;

            CurrentNoteTitleTextBlock.Text = document.Title;
            CurrentTagsTextBlock.Text = Tf("TrashDaysRemaining", entry.DaysRemaining);
            CurrentNotePathTextBlock.Text = entry.OriginalRelativePath;
            VisibleNoteTitleTextBlock.Text = document.Title;
            VisibleNoteMetaTextBlock.Text = Tf("TrashDeletedAt", entry.DeletedAtUtc.ToLocalTime());
            OutlineListBox.ItemsSource = document.Headings;
            // A trashed note shows no backlinks and no version history; only its outline comes
            // from the document.
            BacklinksListBox.ItemsSource = null;
            VersionHistoryListBox.ItemsSource = null;
            MetadataTextBlock.Text =
                Tf("TrashOriginalPath", entry.OriginalRelativePath) + Environment.NewLine +
                Tf("TrashDeletedAt", entry.DeletedAtUtc.ToLocalTime()) + Environment.NewLine +
                Tf("TrashDaysRemaining", entry.DaysRemaining);

            RenderPreview(document);
            UpdateMetrics(document);
            UpdateWorkspaceSurfaceVisibility();
            UpdateSidebarHeaderTitle();
            UpdateHeaderActionButtons();
            SaveSession();
            StatusTextBlock.Text = T("TrashItemOpened");
            UpdateWindowTitle();
        }

        /// <summary>
        /// Loads a vault file into the editor and every side panel. Weekly plan files go to the
        /// planner instead. With saveCurrentFirst true, a failed save of the open note cancels the
        /// open, and the editor keeps its text.
        /// </summary>
        private void OpenNote(string notePath, bool saveCurrentFirst)
        {
            if (saveCurrentFirst && !string.IsNullOrWhiteSpace(_currentNotePath) && !SaveCurrentNote(true))
            {
                return;
            }

            if (_vaultService.IsWeeklyPlannerNotePath(notePath))
            {
                // The editor is blanked only when no note is open or the open file is itself a
                // plan. An ordinary note stays loaded under the planner.
                if (string.IsNullOrWhiteSpace(_currentNotePath) || _vaultService.IsWeeklyPlannerNotePath(_currentNotePath))
                {
                    ClearEditorState();
                }
                OpenWeeklyPlanner(notePath);
                return;
            }

            var document = _vaultService.LoadNote(notePath);
            // Coming from Trash or Settings, the sidebar still holds those items, so it is
            // reloaded once the mode is back to Note.
            var shouldRefreshVaultSelection = _workspaceViewMode != WorkspaceViewMode.Note;
            _workspaceViewMode = WorkspaceViewMode.Note;
            _currentTrashEntryId = string.Empty;
            // Recorded for ShowNotesView, which reopens this path after a trip to Trash or
            // Settings.
            _lastOpenedNotePath = notePath;
            if (shouldRefreshVaultSelection)
            {
                RefreshVault();
            }

            _currentNotePath = notePath;
            // _isDirty is cleared before the markup is loaded, so the note starts clean.
            _isDirty = false;
            EditorTextBox.IsReadOnly = false;
            LoadEditorMarkup(document.Content);
            ResetEditorUndoHistory();
            _lastEditorActionKind = EditorActionKind.None;

            CurrentNoteTitleTextBlock.Text = document.Title;
            CurrentNotePathTextBlock.Text = document.FilePath;
            StatusTextBlock.Text = T("NoteOpened");
            // Set directly because SaveSession does not write the path during startup; with this
            // line, a note opened at launch is kept in the session as well.
            _session.CurrentNotePath = notePath;

            UpdateSecondaryPanels(document);
            UpdateWorkspaceSurfaceVisibility();
            UpdateSidebarHeaderTitle();
            UpdatePrimarySidebarAction();
            UpdateHeaderActionButtons();
            SaveSession();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Replaces the editor content while _isLoadingEditorContent is true. The finally block
        /// clears the flag even if LoadMarkup throws. Without an editor control nothing happens,
        /// and the formatting buttons are not updated either.
        /// </summary>
        private void LoadEditorMarkup(string content)
        {
            if (EditorTextBox == null)
            {
                return;
            }

            _isLoadingEditorContent = true;
            try
            {
                EditorTextBox.LoadMarkup(content ?? string.Empty);
            }
            finally
            {
                _isLoadingEditorContent = false;
            }

            UpdateEditorFormattingButtonsState();
        }

        /// <summary>
        /// Returns the editor's markup, which is what is saved, exported and diffed, or an empty
        /// string when there is no editor.
        /// </summary>
        private string GetEditorMarkupText()
        {
            return EditorTextBox?.MarkupText ?? string.Empty;
        }

        /// <summary>
        /// Fills every panel from a document loaded from disk. The version list is read once here
        /// and its count is reused in the metadata text.
        /// </summary>
        private void UpdateSecondaryPanels(NoteDocument document)
        {
            OutlineListBox.ItemsSource = document.Headings;
            // Backlinks are listed by file name without extension; the full paths are dropped.
            BacklinksListBox.ItemsSource = _vaultService.GetBacklinks(document.FilePath)
                .Select(Path.GetFileNameWithoutExtension)
                .ToList();

            var versions = _vaultService.GetVersions(document.FilePath);
            VersionHistoryListBox.ItemsSource = versions;
            CurrentTagsTextBlock.Text = document.Tags.Count == 0 ? T("NoTag") : string.Join("   ", document.Tags);
            UpdateVisibleNoteHeader(document);
            MetadataTextBlock.Text = Tf(
                "MetadataFormat",
                document.Title,
                document.ModifiedAt,
                document.Tags.Count == 0 ? T("NoValue") : string.Join(", ", document.Tags),
                document.Links.Count == 0 ? T("NoValue") : string.Join(", ", document.Links),
                document.Headings.Count,
                versions.Count);
            UpdateTreeHeadings(document);
            RenderPreview(document);
            UpdateMetrics(document);
        }

        /// <summary>
        /// Lighter refresh for the unsaved editor text. The version count comes from the list
        /// already shown rather than from disk, and the modified time shown is the current time.
        /// </summary>
        private void RefreshLivePanels(NoteDocument document)
        {
            // The guard flag skips a call made while a refresh is running, so a panel update
            // cannot re-enter this method. The finally block clears the flag even if rendering
            // throws.
            if (document == null || _isRefreshingLiveView)
            {
                return;
            }

            _isRefreshingLiveView = true;
            try
            {
                CurrentTagsTextBlock.Text = document.Tags.Count == 0 ? T("NoTag") : string.Join("   ", document.Tags);
                UpdateVisibleNoteHeader(document);
                MetadataTextBlock.Text = Tf(
                    "MetadataFormat",
                    document.Title,
                    DateTime.Now,
                    document.Tags.Count == 0 ? T("NoValue") : string.Join(", ", document.Tags),
                    document.Links.Count == 0 ? T("NoValue") : string.Join(", ", document.Links),
                    document.Headings.Count,
                    VersionHistoryListBox?.Items.Count ?? 0);
                UpdateTreeHeadings(document);
                RenderPreview(document);
            }
            finally
            {
                _isRefreshingLiveView = false;
            }
        }

        /// <summary>
        /// Writes the session to storage on every call.
        /// </summary>
        private void SaveSession()
        {
            // The font, preview, focus and speech settings are written into _session where they
            // change. The open note or plan is taken only after startup and in the notes view:
            // until then the loaded session is written back as it was, and Settings and Trash,
            // which clear _currentNotePath, keep the note that OpenNote stored.
            if (!_isInitializing && _workspaceViewMode == WorkspaceViewMode.Note)
            {
                _session.CurrentNotePath = WeeklyPlannerOverlay.Visibility == Visibility.Visible
                    ? _currentWeeklyPlanPath
                    : _currentNotePath;
            }

            // A vault path chosen in settings waits in _configuredVaultRootPath for the next launch.
            if (!string.IsNullOrWhiteSpace(_configuredVaultRootPath))
            {
                _session.VaultRootPath = _configuredVaultRootPath;
            }

            SessionStorage.Save(_session);
        }

        /// <summary>
        /// Writes the editor markup to the open note. It returns true when the note is saved or has
        /// no changes, and false when no note is open or the write fails with an I/O or access
        /// error. Other exceptions propagate. Callers that switch views or notes use false to stay
        /// put.
        /// </summary>
        private bool SaveCurrentNote(bool silent)
        {
            if (string.IsNullOrWhiteSpace(_currentNotePath))
            {
                StatusTextBlock.Text = T("SaveNoteFirst");
                return false;
            }

            // A note without edits is not written again, so leaving it keeps its file and date.
            try
            {
                if (_isDirty)
                {
                    _vaultService.SaveNote(_currentNotePath, GetEditorMarkupText());
                    // A changed save adds a history snapshot, so the version list is read again.
                    VersionHistoryListBox.ItemsSource = _vaultService.GetVersions(_currentNotePath);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A silent save reports a failure in the status line only.
                StatusTextBlock.Text = ex.Message;
                if (!silent)
                {
                    MessageBox.Show(ex.Message, T("WindowTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return false;
            }

            // Reached both after a write and when nothing changed; either way the note is clean
            // and any pending autosave is cancelled.
            _isDirty = false;
            AutosaveStop();
            StatusTextBlock.Text = T("Saved");
            UpdateWindowTitle();
            return true;
        }

        private void AutosaveStop()
        {
            _autosaveTimer?.Stop();
        }

        /// <summary>
        /// The timer is stopped first, so each tick saves at most once. A new edit must start it
        /// again. On success, "Saved" from SaveCurrentNote is replaced by the autosave message; a
        /// failed save leaves the error text from SaveCurrentNote.
        /// </summary>
        private void AutosaveTimer_Tick(object? sender, EventArgs e)
        {
            AutosaveStop();
            if (_isDirty && SaveCurrentNote(true))
            {
                StatusTextBlock.Text = T("Autosaved");
            }
        }

        /// <summary>
        /// Stopped first, so the timer acts as a one-shot delay after typing and the panels are
        /// rebuilt once per pause rather than on each keystroke. Without an open note, such as on a
        /// trash or utility page, nothing is refreshed.
        /// </summary>
        private void LiveRefreshTimer_Tick(object? sender, EventArgs e)
        {
            _liveRefreshTimer.Stop();
            if (string.IsNullOrWhiteSpace(_currentNotePath))
            {
                return;
            }

            // The panels follow the unsaved editor text, read the same way LoadNote reads a file.
            var content = GetEditorMarkupText();
            var document = new NoteDocument
            {
                FilePath = _currentNotePath,
                Title = _markdownService.ExtractTitle(_currentNotePath, content),
                Content = content,
                Tags = _markdownService.ExtractTags(content),
                Links = _markdownService.ExtractLinks(content),
                Headings = _markdownService.ExtractHeadings(content),
                ModifiedAt = DateTime.Now
            };
            // The outline is set here because RefreshLivePanels does not set it. The metrics are
            // also updated outside that method.
            OutlineListBox.ItemsSource = document.Headings;
            RefreshLivePanels(document);
            UpdateMetrics(document);
        }

        /// <summary>
        /// Shows up to five note names for an unclosed "[[" before the caret. Example: "see [[pro"
        /// with the caret at the end gives the query "pro". The status line then lists, sorted, up
        /// to five distinct file names containing "pro" in any case.
        /// </summary>
        private void LinkSuggestionTimer_Tick(object? sender, EventArgs e)
        {
            _linkSuggestionTimer.Stop();
            var text = EditorTextBox.Text ?? string.Empty;
            // The caret index is capped at the text length, so Substring stays in range.
            var beforeCaret = text.Substring(0, Math.Min(EditorTextBox.CaretIndex, text.Length));
            var openIndex = beforeCaret.LastIndexOf("[[", StringComparison.Ordinal);
            // Only a "[[" still open on the caret's line is completed.
            if (openIndex < 0 || beforeCaret.IndexOf("]]", openIndex, StringComparison.Ordinal) >= 0)
            {
                return;
            }

            // An empty query after "[[" matches every name, because IndexOf of an empty string
            // returns 0. The first five sorted names are shown.
            var query = beforeCaret.Substring(openIndex + 2);
            if (query.Contains('\n'))
            {
                return;
            }

            // Links name a note by its file name, as GetBacklinks matches them.
            var suggestions = EnumerateVaultMarkdownFiles(_vaultService.RootPath, includeSystemPaths: false)
                .Where(path => !_vaultService.IsTopicContentNotePath(path))
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => name != null && name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .Take(5)
                .ToList();
            // With no match, the status line keeps its previous text.
            if (suggestions.Count > 0)
            {
                StatusTextBlock.Text = L("Bağlantı önerileri: ", "Link suggestions: ", "Keçid təklifləri: ") + string.Join(", ", suggestions);
            }
        }

        /// <summary>
        /// Converts the note to HTML, or to a fixed disabled page when the live preview box is
        /// unchecked.
        /// </summary>
        private void RenderPreview(NoteDocument document)
        {
            var html = LivePreviewCheckBox.IsChecked == true
                ? _markdownService.ToHtml(document.Title, document.Content)
                : _markdownService.ToHtml(T("PreviewDisabled"), T("PreviewDisabled"));
            // The browser reloads only when the page really changes, so typing that leaves the
            // HTML alone does not flicker the preview.
            if (string.Equals(html, _lastPreviewHtml, StringComparison.Ordinal))
            {
                return;
            }

            _lastPreviewHtml = html;
            PreviewBrowser.NavigateToString(html);
        }

        private void PreviewBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Clicked links point at exported pages that do not exist beside the preview; only
            // NavigateToString loads, which carry no Uri, are shown.
            e.Cancel = e.Uri != null;
        }

        /// <summary>
        /// Splitting on null splits at any whitespace character, and empty entries are dropped. "a
        /// b\nc" counts 3, and null or empty content counts 0.
        /// </summary>
        private static int CountWords(string content)
        {
            return (content ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private void UpdateMetrics(NoteDocument document)
        {
            MetricsTextBlock.Text = Tf("MetricsFormat", CountWords(document.Content), document.Links.Count, document.Tags.Count);
        }

        /// <summary>
        /// Fills the note header from the document. The word count is computed once and used in
        /// both the stats line and the word label.
        /// </summary>
        private void UpdateVisibleNoteHeader(NoteDocument document)
        {
            var words = CountWords(document.Content);
            VisibleNoteTitleTextBlock.Text = document.Title;
            VisibleNoteMetaTextBlock.Text = Tf(
                "VisibleMetaFormat",
                document.ModifiedAt,
                document.Tags.Count == 0 ? T("Untagged") : string.Join("  ", document.Tags),
                document.Headings.Count);
            VisibleNoteStatsTextBlock.Text = Tf("VisibleStatsFormat", words, document.Links.Count, document.Tags.Count);
            VisibleNoteWordsTextBlock.Text = L(words + " kelime", words + " words");
            VisibleNoteLinksTextBlock.Text = L(document.Links.Count + " bağlantı", document.Links.Count + " links");
            VisibleNoteTagsTextBlock.Text = L(document.Tags.Count + " etiket", document.Tags.Count + " tags");
        }

        /// <summary>
        /// Uses the title text block only while a note path is set, so trash and utility pages get
        /// the bare WindowTitle text. Example: a dirty note titled "Plan" shows "Plan * - "
        /// followed by the WindowTitle text.
        /// </summary>
        private void UpdateWindowTitle()
        {
            var noteTitle = string.IsNullOrWhiteSpace(_currentNotePath) ? string.Empty : CurrentNoteTitleTextBlock.Text;
            Title = string.IsNullOrWhiteSpace(noteTitle)
                ? T("WindowTitle")
                : noteTitle + (_isDirty ? " *" : string.Empty) + " - " + T("WindowTitle");
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 12.5 shows as 12 and 13.5 as 14. The
        /// invariant culture keeps the digits unlocalized.
        /// </summary>
        private void UpdateEditorFontSizeText()
        {
            EditorFontSizeTextBlock.Text = Math.Round(EditorFontSlider.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private void ApplyFocusMode()
        {
            // Only the explorer is hidden: the sidebar keeps its buttons, so Settings, Trash and
            // the way back to notes stay in reach, and it shrinks to their width.
            VaultTreeView.Visibility = _focusModeEnabled ? Visibility.Collapsed : Visibility.Visible;
            VaultLocationTextBlock.Visibility = VaultTreeView.Visibility;
            // A NaN width lets the sidebar size itself to its content; otherwise it is fixed at
            // 290.
            SidebarBorder.Width = _focusModeEnabled ? double.NaN : 290;
            // Only _session is updated here; callers that want it persisted call SaveSession, as
            // the palette command does.
            _session.FocusModeEnabled = _focusModeEnabled;
        }

        /// <summary>
        /// Asks for a name and creates a note in the selected folder from the selected template,
        /// which may be null. The template's name, or "Yeni Not" without one, is offered as the
        /// default. A blank answer, including a cancelled prompt, creates nothing.
        /// </summary>
        private void CreateNoteFromTemplate()
        {
            var template = TemplateComboBox.SelectedItem as TemplateDefinition;
            var noteName = PromptForName(
                L("Yeni not", "New note", "Yeni qeyd"),
                L("Not adını yaz", "Enter the note name", "Qeydin adını yaz"),
                template?.Name ?? "Yeni Not");
            if (string.IsNullOrWhiteSpace(noteName))
            {
                return;
            }

            OpenCreatedNote(_vaultService.CreateNote(GetSelectedFolderPath(), noteName, template));
        }

        /// <summary>
        /// Exports the editor's current markup, including unsaved edits, not the file on disk. The
        /// status line shows the path the vault service returns.
        /// </summary>
        private void ExportCurrentNoteToHtml()
        {
            if (string.IsNullOrWhiteSpace(_currentNotePath))
            {
                StatusTextBlock.Text = T("SaveNoteFirst");
                return;
            }

            var content = GetEditorMarkupText();
            var html = _markdownService.ToHtml(_markdownService.ExtractTitle(_currentNotePath, content), content);
            var exportPath = _vaultService.ExportHtml(_currentNotePath, html);
            StatusTextBlock.Text = L("HTML dışa aktarıldı: ", "HTML exported: ", "HTML ixrac edildi: ") + exportPath;
        }

        /// <summary>
        /// Feeds both palette lists from the same search text. Vault results use the raw text,
        /// while command names are matched against the trimmed text. An empty text matches every
        /// command.
        /// </summary>
        private void RefreshSearchResults()
        {
            var searchText = CommandPaletteSearchTextBox.Text ?? string.Empty;
            // Index 0 is the "all tags" entry, so it filters nothing.
            var tag = TagFilterComboBox.SelectedIndex > 0 ? TagFilterComboBox.SelectedItem as string ?? string.Empty : string.Empty;
            SearchResultsListBox.ItemsSource = _vaultService.Search(searchText, tag, null);
            CommandPaletteListBox.ItemsSource = _commands
                .Where(command => command.Name.IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        private void OpenCommandPalette()
        {
            // The planner overlay would cover the palette.
            if (WeeklyPlannerOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            // The preview is a native browser window that would be drawn over the overlay.
            PreviewBrowser.Visibility = Visibility.Hidden;
            // Clearing the text fires TextChanged only when it held something, so the explicit
            // refresh below covers the already-empty case.
            CommandPaletteOverlay.Visibility = Visibility.Visible;
            CommandPaletteSearchTextBox.Text = string.Empty;
            RefreshSearchResults();
            CommandPaletteSearchTextBox.Focus();
        }

        /// <summary>
        /// Restores the preview hidden by OpenCommandPalette; both must stay paired, or the preview
        /// stays hidden.
        /// </summary>
        private void CloseCommandPalette()
        {
            CommandPaletteOverlay.Visibility = Visibility.Collapsed;
            PreviewBrowser.Visibility = Visibility.Visible;
        }

        private void CommandPaletteOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click on the scrim itself closes; clicks inside the card land on its children.
            if (ReferenceEquals(e.OriginalSource, CommandPaletteOverlay))
            {
                CloseCommandPalette();
            }
        }

        private void CommandPaletteOverlay_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                CloseCommandPalette();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The vault is reloaded first, so the new file is in the tree when SelectTreeItemByPath
        /// looks for it. The open saves the previous note first.
        /// </summary>
        private void OpenCreatedNote(string notePath)
        {
            RefreshVault();
            OpenNote(notePath, saveCurrentFirst: true);
            SelectTreeItemByPath(notePath);
        }

        private void CommandPaletteSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshSearchResults();
        }

        private void TagFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // RefreshVault refills the tags while the palette is closed; the results follow on open.
            if (CommandPaletteOverlay.Visibility == Visibility.Visible)
            {
                RefreshSearchResults();
            }
        }

        /// <summary>
        /// The palette is closed before the note opens, and the preview comes back with it. If
        /// saving the current note fails, OpenNote does nothing, yet the palette is already closed.
        /// </summary>
        private void SearchResultsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchResultsListBox.SelectedItem is not SearchResult result)
            {
                return;
            }

            CloseCommandPalette();
            OpenNote(result.NotePath, saveCurrentFirst: true);
            SelectTreeItemByPath(result.NotePath);
        }

        /// <summary>
        /// Dispatches a palette command by its exact display name, as built in BuildCommandEntries.
        /// </summary>
        private void CommandPaletteListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CommandPaletteListBox.SelectedItem is not CommandEntry command)
            {
                return;
            }

            // Cleared so that the same entry can be chosen again next time.
            CommandPaletteListBox.SelectedItem = null;
            CloseCommandPalette();
            switch (command.Name)
            {
                case "Yeni Not":
                    CreateNoteFromTemplate();
                    break;
                case "Yeni Konu":
                    CreateRootFolderWithPrompt();
                    break;
                case "Yeni Haftalık Plan":
                    OpenCurrentWeeklyPlanner();
                    break;
                case "Hızlı Not":
                    // The name takes the current time in "yyyy-MM-dd HHmm" with the invariant
                    // culture, so the digits are unlocalized and no colon appears. No template is
                    // used.
                    OpenCreatedNote(_vaultService.CreateNote(
                        GetSelectedFolderPath(),
                        "Hızlı Not " + DateTime.Now.ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture),
                        null));
                    break;
                case "Odak Modunu Değiştir":
                    _focusModeEnabled = !_focusModeEnabled;
                    ApplyFocusMode();
                    UpdateSettingsView();
                    SaveSession();
                    break;
                case "Önizlemeyi Değiştir":
                    // Only the checkbox is toggled; whatever reacts to it does the rest.
                    LivePreviewCheckBox.IsChecked = LivePreviewCheckBox.IsChecked != true;
                    break;
                case "Kasayı Yenile":
                    RefreshWorkspaceView();
                    break;
                case "HTML Dışa Aktar":
                    ExportCurrentNoteToHtml();
                    break;
                default:
                    // The template entries are "Yeni " and a template's name.
                    TemplateComboBox.SelectedItem = TemplateComboBox.Items
                        .OfType<TemplateDefinition>()
                        .FirstOrDefault(template => command.Name == "Yeni " + template.Name);
                    CreateNoteFromTemplate();
                    break;
            }
        }

        /// <summary>
        /// Shows a line diff between a chosen version and the current text, and restores that
        /// version on confirmation. Without an open note nothing happens.
        /// </summary>
        private void VersionHistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VersionHistoryListBox.SelectedItem is not NoteVersion version || string.IsNullOrWhiteSpace(_currentNotePath))
            {
                return;
            }

            // Restoring replaces the file, so unsaved edits are saved first and stay in history.
            if (_isDirty && !SaveCurrentNote(true))
            {
                return;
            }

            // The diff runs from the stored version to the editor text, which matches the file
            // because of the save just before.
            var diff = _diffService.BuildLineDiff(_vaultService.LoadVersionContent(version), GetEditorMarkupText());
            var restore = MessageBox.Show(
                diff + Environment.NewLine + L("Bu sürüm geri yüklensin mi?", "Restore this version?", "Bu versiya bərpa edilsin?"),
                version.DisplayLabel,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!restore)
            {
                // Clearing the selection fires this handler again with no item, which returns at
                // the first check, and lets the same version be chosen again.
                VersionHistoryListBox.SelectedItem = null;
                return;
            }

            _vaultService.RestoreVersion(_currentNotePath, version);
            // false: the note was saved above, and its text is now replaced on disk. OpenNote
            // reloads the restored content and refreshes the version list.
            OpenNote(_currentNotePath, saveCurrentFirst: false);
            StatusTextBlock.Text = L("Sürüm geri yüklendi: ", "Version restored: ", "Versiya bərpa edildi: ") + version.DisplayLabel;
        }
    }
}
