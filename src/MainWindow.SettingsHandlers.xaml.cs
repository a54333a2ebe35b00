/*
 * Handles the settings panel of the main window. The toggle, slider and combo handlers return
 * early while `_isInitializing` or `_isUpdatingSettingsView` is set. Otherwise they write the new
 * value into session state, a field or the matching main-window control, apply it, and usually
 * refresh the settings view and save the session. Each handler reports to the status bar through
 * `L`, which takes Turkish, English and Azerbaijani strings. Sliders snap themselves to normalized
 * values, and the commit happens on the re-raised event. A vault path change is only recorded in
 * `_configuredVaultRootPath` and takes effect after `RestartApplication` saves the session, starts
 * a new process and shuts this one down.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using NotDefteri.Models;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        private void SettingsLanguageChoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // Both guards must pass: nothing happens during window initialization, and the sender
            // must be a `ToggleButton`, because the language code is read from its `Tag`.
            if (_isInitializing || sender is not ToggleButton button)
            {
                return;
            }

            // `Convert.ToString` turns a null `Tag` into an empty string, so a button without a
            // tag falls through the whitespace check and changes nothing.
            var languageCode = Convert.ToString(button.Tag, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                ApplyLanguage(languageCode, true);
            }
        }

        private void SettingsFocusModeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Besides initialization, clicks are ignored while `_isUpdatingSettingsView` is set,
            // so this handler does not act while the settings view is being refreshed.
            if (_isInitializing || _isUpdatingSettingsView || sender is not ToggleButton toggle)
            {
                return;
            }

            // `IsChecked` is a nullable bool, and comparing with `true` maps both false and the
            // indeterminate null to "off".
            _focusModeEnabled = toggle.IsChecked == true;
            // Order matters here: the mode is applied to the window first, then the settings view
            // reflects it, then the session persists it.
            ApplyFocusMode();
            UpdateSettingsView();
            SaveSession();
            StatusTextBlock.Text = _focusModeEnabled
                ? L("Odak modu açıldı", "Focus mode enabled", "Fokus rejimi açıldı")
                : L("Odak modu kapatıldı", "Focus mode disabled", "Fokus rejimi bağlandı");
        }

        private void SettingsLivePreviewToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _isUpdatingSettingsView || sender is not ToggleButton toggle)
            {
                return;
            }

            // The toggle is only mirrored into the main window's `LivePreviewCheckBox`; this
            // handler itself neither refreshes the settings view nor saves the session.
            LivePreviewCheckBox.IsChecked = toggle.IsChecked == true;
            StatusTextBlock.Text = LivePreviewCheckBox.IsChecked == true
                ? L("Canlı önizleme açıldı", "Live preview enabled", "Canlı önizləmə açıldı")
                : L("Canlı önizleme kapatıldı", "Live preview disabled", "Canlı önizləmə bağlandı");
        }

        private void SettingsReopenLastNoteToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _isUpdatingSettingsView || sender is not ToggleButton toggle)
            {
                return;
            }

            _session.ReopenLastNoteOnLaunch = toggle.IsChecked == true;
            UpdateSettingsView();
            SaveSession();
            StatusTextBlock.Text = _session.ReopenLastNoteOnLaunch
                ? L("Başlangıçta son not açılacak", "Last note will reopen on startup", "Açılışda son qeyd açılacaq")
                : L("Başlangıçta boş çalışma alanı açılacak", "Startup will open a clean workspace", "Açılışda boş iş sahəsi açılacaq");
        }

        private void SettingsAutosaveSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing || _isUpdatingSettingsView || SettingsAutosaveSlider == null)
            {
                return;
            }

            // The raw slider value is rounded away from zero before normalizing, so a value of 2.5
            // becomes 3 rather than the banker's-rounded 2.
            var normalized = NormalizeAutosaveIntervalSeconds((int)Math.Round(SettingsAutosaveSlider.Value, MidpointRounding.AwayFromZero));
            // If normalizing changed the value, the slider is set to it and the handler returns.
            // That assignment raises `ValueChanged` again, and the second pass finds no difference
            // and commits. For example, 7.4 rounds to 7; if 7 is kept, the 0.4 gap snaps the
            // slider to 7, and the re-raised event then saves 7.
            if (Math.Abs(SettingsAutosaveSlider.Value - normalized) > 0.001)
            {
                SettingsAutosaveSlider.Value = normalized;
                return;
            }

            // The session value is written before `ApplyAutosaveInterval` and `SaveSession` run,
            // so both see the new interval.
            _session.AutosaveIntervalSeconds = normalized;
            ApplyAutosaveInterval();
            UpdateSettingsView();
            SaveSession();
            // The message is formatted with the localization service's culture, so the number
            // follows the chosen language's formatting.
            StatusTextBlock.Text = string.Format(_localizationService.GetCulture(),
                L("Otomatik kayıt aralığı {0} saniye oldu", "Autosave interval set to {0} seconds", "Avto yaddaş aralığı {0} saniyə oldu"),
                normalized);
        }

        private void SettingsEditorFontSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing || _isUpdatingSettingsView || SettingsEditorFontSlider == null)
            {
                return;
            }

            // Uses the same round-then-snap pattern as the autosave slider: an off-grid value is
            // written back and committed on the next `ValueChanged`.
            var normalized = NormalizeEditorFontSize(Math.Round(SettingsEditorFontSlider.Value, MidpointRounding.AwayFromZero));
            if (Math.Abs(SettingsEditorFontSlider.Value - normalized) > 0.001)
            {
                SettingsEditorFontSlider.Value = normalized;
                return;
            }

            // The committed size goes to the main editor's `EditorFontSlider`, not to the session;
            // this handler does not call `SaveSession` or `UpdateSettingsView` itself.
            EditorFontSlider.Value = normalized;
            StatusTextBlock.Text = string.Format(_localizationService.GetCulture(),
                L("Editör boyutu {0} olarak ayarlandı", "Editor size set to {0}", "Editor ölçüsü {0} olaraq ayarlandı"),
                normalized.ToString("0", CultureInfo.InvariantCulture));
        }

        private void SettingsEditorFontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isUpdatingSettingsView || SettingsEditorFontComboBox == null)
            {
                return;
            }

            // Only string items are accepted; a null selection, another item type or a blank name
            // leaves the font unchanged.
            if (SettingsEditorFontComboBox.SelectedItem is not string fontFamily || string.IsNullOrWhiteSpace(fontFamily))
            {
                return;
            }

            ApplyEditorFontFamily(fontFamily);
            UpdateSettingsView();
            SaveSession();
            StatusTextBlock.Text = L("Yazı stili ayarlandı: ", "Font set: ", "Şrift ayarlandı: ") + fontFamily;
        }

        private void SettingsSpeechRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing || _isUpdatingSettingsView || SettingsSpeechRateSlider == null)
            {
                return;
            }

            // Snaps the speech-rate slider exactly as the other sliders do, committing only once
            // the slider holds the normalized value.
            var normalized = NormalizeSpeechRateSliderValue(Math.Round(SettingsSpeechRateSlider.Value, MidpointRounding.AwayFromZero));
            if (Math.Abs(SettingsSpeechRateSlider.Value - normalized) > 0.001)
            {
                SettingsSpeechRateSlider.Value = normalized;
                return;
            }

            // The snapped value is stored in `_speechRateSliderValue` before `ApplySpeechRate`
            // runs and before `GetSpeechRateDisplayText` builds the status text.
            _speechRateSliderValue = normalized;
            ApplySpeechRate();
            UpdateSettingsView();
            SaveSession();
            StatusTextBlock.Text = L("Ses hızı ayarlandı: ", "Speech speed set: ", "Səs sürəti ayarlandı: ") + GetSpeechRateDisplayText();
        }

        private void SettingsVoiceTestButton_Click(object sender, RoutedEventArgs e)
        {
            // When no Turkish voice was detected, the user gets install guidance and nothing is
            // spoken or stopped.
            if (!_hasTurkishVoice)
            {
                StatusTextBlock.Text = L(
                    "Türkçe ses bulunamadı. Windows dil ayarlarından Türkçe konuşma paketini yükleyebilirsin.",
                    "No Turkish voice was found. You can install a Turkish speech pack from Windows language settings.",
                    "Türkcə səs tapılmadı. Windows dil ayarlarından türkcə danışıq paketini quraşdıra bilərsən.");
                return;
            }

            var sampleText = NormalizeTextForSpeech(L(
                "Merhaba, SellaNo ayarları hazır.",
                "Hello, your SellaNo settings are ready.",
                "Salam, SellaNo ayarları hazırdır."));
            // Any speech already playing is stopped first, so the sample does not overlap it.
            StopAllSpeech();

            // A OneCore voice is used only when it is both selected and present. Its blocking
            // `Speak` call runs on a thread-pool task so the UI stays responsive; otherwise the
            // synthesizer's asynchronous `SpeakAsync` is used.
            if (_useOneCoreSpeechVoice && _oneCoreSpeechVoice != null)
            {
                _ = Task.Run(() =>
                {
                    try
                    {
                        // The voice object is called through `dynamic`, so a missing method or a
                        // COM failure surfaces at run time and is caught below.
                        dynamic speechVoice = _oneCoreSpeechVoice;
                        speechVoice.Speak(sampleText, 0);
                        // Status updates from the background task go through `Dispatcher.Invoke`,
                        // because WPF controls may only be touched on the UI thread.
                        Dispatcher.Invoke(() => StatusTextBlock.Text = L("Örnek ses tamamlandı", "Sample playback finished", "Nümunə səs tamamlandı"));
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() => StatusTextBlock.Text = L("Örnek ses başlatılamadı: ", "Sample playback failed: ", "Nümunə səs başlamadı: ") + ex.Message);
                    }
                });
            }
            else
            {
                _speechSynthesizer.SpeakAsync(sampleText);
            }

            // This "playing" message is set right after speech starts. On the OneCore path, the
            // task's finished or failed message later replaces it; the `SpeakAsync` path posts no
            // completion message here.
            StatusTextBlock.Text = L("Örnek ses çalınıyor", "Playing sample voice", "Nümunə səs səslənir") + " | " + GetSpeechRateDisplayText();
        }

        private void SettingsVoiceStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllSpeech();
            StatusTextBlock.Text = L("Ses durduruldu", "Voice stopped", "Səs dayandırıldı");
        }

        private void SettingsOpenVaultButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder is opened only when a vault service exists and its root path is non-blank
            // and present on disk.
            if (_vaultService == null || string.IsNullOrWhiteSpace(_vaultService.RootPath) || !SafeDirectoryExists(_vaultService.RootPath))
            {
                StatusTextBlock.Text = L("Kasa klasörü bulunamadı", "Vault folder not found", "Kassa qovluğu tapılmadı");
                return;
            }

            try
            {
                // The root path is wrapped in quotes so Explorer receives a path containing spaces
                // as a single argument.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + _vaultService.RootPath + "\"",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
                StatusTextBlock.Text = L("Kasa klasörü açıldı", "Vault folder opened", "Kassa qovluğu açıldı");
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = L("Kasa klasörü açılamadı: ", "Vault folder could not be opened: ", "Kassa qovluğu açıla bilmədi: ") + ex.Message;
            }
        }

        private void SettingsChangeVaultButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = L("Yeni kasa klasörünü seç", "Select a new vault folder", "Yeni kassa qovluğunu seç");
                // The dialog starts at the pending configured path when there is one, and
                // otherwise at the vault's active root.
                dialog.SelectedPath = string.IsNullOrWhiteSpace(_configuredVaultRootPath)
                    ? _vaultService.RootPath
                    : _configuredVaultRootPath;
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog() != Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return;
                }

                // Choosing the path already configured (compared case-insensitively) is a no-op:
                // nothing is saved and no restart is offered.
                if (string.Equals(_configuredVaultRootPath, dialog.SelectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Only the configured path changes; `_vaultService` keeps using its current root
                // until the application restarts.
                _configuredVaultRootPath = dialog.SelectedPath;
            }

            // The session is saved after the dialog is disposed, so the new path persists even if
            // the user declines the restart.
            SaveSession();
            UpdateSettingsView();
            StatusTextBlock.Text = L(
                "Yeni kasa yolu kaydedildi. Değişiklik bir sonraki açılışta uygulanacak.",
                "New vault path saved. It will apply on next launch.",
                "Yeni kassa yolu saxlanıldı. Dəyişiklik növbəti açılışda tətbiq olunacaq.");

            if (MessageBox.Show(
                    L("Yeni kasa yolunu şimdi uygulamak için uygulama yeniden başlatılsın mı?", "Do you want to restart now to apply the new vault path?", "Yeni kassa yolunu tətbiq etmək üçün indi yenidən başlatmaq istəyirsən?"),
                    L("Yeniden Başlat", "Restart", "Yenidən Başlat"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                RestartApplication();
            }
        }

        private void SettingsRefreshVaultButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshVault();
            UpdateSettingsView();
            StatusTextBlock.Text = L("Kasa yenilendi", "Vault refreshed", "Kassa yeniləndi");
        }

        private void SettingsRestartButton_Click(object sender, RoutedEventArgs e)
        {
            RestartApplication();
        }

        private void SettingsCancelVaultChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // A pending change is reverted by resetting the configured path to the root the vault
            // service is actually using, then persisting that.
            _configuredVaultRootPath = _vaultService.RootPath;
            SaveSession();
            UpdateSettingsView();
            StatusTextBlock.Text = L(
                "Bekleyen kasa yolu değişikliği geri alındı",
                "Pending vault path change was reverted",
                "Gözləyən kassa yolu dəyişikliyi geri alındı");
        }

        private void SettingsChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // The first loop runs only when a password already exists. It re-shows the
            // verification dialog with an error message after each wrong entry and ends on a
            // correct password or a cancel.
            var currentPasswordError = string.Empty;
            while (_authService.HasPassword())
            {
                // The new-password dialog below is created with `true` and has its
                // `ConfirmPassword` read, whereas this dialog only supplies `Password`.
                var verifyDialog = new PasswordDialog(false, currentPasswordError);
                if (verifyDialog.ShowDialog() != true)
                {
                    StatusTextBlock.Text = L("Parola güncellemesi iptal edildi", "Password update canceled", "Parol yeniləməsi ləğv edildi");
                    return;
                }

                if (_authService.VerifyPassword(verifyDialog.Password))
                {
                    break;
                }

                currentPasswordError = L(
                    "Mevcut parola yanlış. Tekrar deneyebilirsin.",
                    "Current password is incorrect. Try again.",
                    "Mövcud parol yanlışdır. Yenidən cəhd et.");
            }

            // The new password is re-prompted until it is non-blank, at least 4 characters long,
            // and matches its confirmation exactly. For example, "abc" fails the length rule, and
            // "abcd" against "abcD" fails the case-sensitive ordinal comparison.
            var validationError = string.Empty;
            while (true)
            {
                var dialog = new PasswordDialog(true, validationError);
                if (dialog.ShowDialog() != true)
                {
                    StatusTextBlock.Text = L("Parola güncellemesi iptal edildi", "Password update canceled", "Parol yeniləməsi ləğv edildi");
                    return;
                }

                if (string.IsNullOrWhiteSpace(dialog.Password))
                {
                    validationError = L("Parola boş bırakılamaz.", "Password cannot be empty.", "Parol boş ola bilməz.");
                    continue;
                }

                if (dialog.Password.Length < 4)
                {
                    validationError = L(
                        "Parola en az 4 karakter olmalı.",
                        "Password must be at least 4 characters.",
                        "Parol ən azı 4 simvol olmalıdır.");
                    continue;
                }

                if (!string.Equals(dialog.Password, dialog.ConfirmPassword, StringComparison.Ordinal))
                {
                    validationError = L("Parolalar eşleşmiyor.", "Passwords do not match.", "Parollar uyğun gəlmir.");
                    continue;
                }

                // The password is stored only after every check has passed; any cancel returns
                // without changing it.
                _authService.SetPassword(dialog.Password);
                UpdateSettingsView();
                StatusTextBlock.Text = L("Parola güncellendi", "Password updated", "Parol yeniləndi");
                return;
            }
        }

        private void SettingsResetPreferencesButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    L("Tema, dil ve editör tercihleri varsayılanlara döndürülsün mü?", "Restore theme, language, and editor preferences to defaults?", "Tema, dil və editor ayarları standartlara qaytarılsın?"),
                    L("Ayarları Sıfırla", "Reset Preferences", "Ayarları Sıfırla"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The effective vault path is captured before the reset and restored afterwards, so
            // resetting preferences never touches the vault location.
            var currentConfiguredVaultRootPath = string.IsNullOrWhiteSpace(_configuredVaultRootPath)
                ? _vaultService.RootPath
                : _configuredVaultRootPath;

            // The defaults are written into the session first, and the live UI and fields are then
            // driven from these session values below.
            _session.SearchText = string.Empty;
            _session.SelectedTag = string.Empty;
            _session.PreviewVisible = true;
            _session.FocusModeEnabled = false;
            // The session stores the actual font size, mapped from the default display size; the
            // editor slider later gets the display value back through the reverse mapping.
            _session.FontSize = MapEditorFontDisplaySizeToActual(DefaultEditorFontSize);
            _session.EditorFontFamily = "Georgia";
            _session.LanguageCode = "tr";
            _session.ThemeCode = GoldThemeCode;
            _session.SpeechRate = 45;
            _session.AutosaveIntervalSeconds = 2;
            _session.ReopenLastNoteOnLaunch = true;
            _configuredVaultRootPath = currentConfiguredVaultRootPath;

            ApplyLanguage(_session.LanguageCode, false);
            ApplyTheme(_session.ThemeCode, false);
            _focusModeEnabled = _session.FocusModeEnabled;
            LivePreviewCheckBox.IsChecked = _session.PreviewVisible;
            EditorFontSlider.Value = MapEditorFontActualSizeToDisplay(_session.FontSize);
            ApplyEditorFontFamily(_session.EditorFontFamily);
            // The default speech rate of 45 is passed through the slider normalizer, so the stored
            // slider value lies within whatever range that normalizer enforces.
            _speechRateSliderValue = NormalizeSpeechRateSliderValue(_session.SpeechRate);
            ApplyAutosaveInterval();
            ApplySpeechRate();
            ApplyFocusMode();
            // The settings view is refreshed only after every setting has been applied, and the
            // session is saved last.
            UpdateSettingsView();
            SaveSession();
            StatusTextBlock.Text = L("Tercihler varsayılanlara döndürüldü", "Preferences restored to defaults", "Ayarlar standartlara qaytarıldı");
        }

        private void RestartApplication()
        {
            try
            {
                // The session is saved first so the relaunched process starts from the current
                // settings.
                SaveSession();
                // `_isRestarting` is raised before the shutdown begins and is cleared again if
                // launching the new process fails.
                _isRestarting = true;

                // Environment.ProcessPath is the app's own executable, which is what gets
                // relaunched; on .NET the ResourceAssembly's Location is its .dll, not the .exe.
                var executablePath = Environment.ProcessPath ?? System.Windows.Application.ResourceAssembly.Location;

                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true
                };

                // The new instance is started before this one shuts down; if `Process.Start`
                // throws, `Shutdown` is skipped and the app keeps running.
                System.Diagnostics.Process.Start(startInfo);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // On failure the flag is reset, the app keeps running, and the exception message
                // is shown in the status bar.
                _isRestarting = false;
                StatusTextBlock.Text = L("Yeniden başlatılamadı: ", "Restart failed: ", "Yenidən başlatma alınmadı: ") + ex.Message;
            }
        }
    }
}
