/*
 * Handles the editor's print command and its read-aloud commands, and picks a speech voice for the
 * text being read. Voices come from two sources: SAPI voices installed for System.Speech, stored
 * by name per language code, and OneCore voice tokens reached through COM, stored as ready SpVoice
 * objects with display names. ConfigureSpeechSynthesizer fills these per-language dictionaries for
 * en, tr and az, and reading finds no voice until it has run, because the resolve methods only
 * read those dictionaries. When reading starts, the text's probable language chooses the voice,
 * SAPI is preferred over OneCore, and the fields _useOneCoreSpeechVoice and _oneCoreSpeechVoice
 * record which engine is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NotDefteri.Controls;
using NotDefteri.Services;
using Microsoft.Win32;
using System.Speech.Synthesis;

namespace NotDefteri
{
    public partial class MainWindow : Window
    {
        private void PrintPdfButton_Click(object sender, RoutedEventArgs e)
        {
            var printDialog = new System.Windows.Controls.PrintDialog();

            // ShowDialog returns a nullable bool, so both a cancelled dialog (false) and a closed
            // one (null) skip printing.
            if (printDialog.ShowDialog() == true)
            {
                // Prints the editor control as it is rendered, using the current note title as the
                // print job description.
                printDialog.PrintVisual(EditorTextBox, CurrentNoteTitleTextBlock.Text);
                StatusTextBlock.Text = "Yazıcıya / PDF'e gönderildi";
            }
        }

        private void SpeakTextButton_Click(object sender, RoutedEventArgs e)
        {
            // A non-blank selection is read instead of the whole note; a selection of only spaces
            // counts as no selection.
            string textToRead = string.IsNullOrWhiteSpace(EditorTextBox.SelectedText)
                ? EditorTextBox.Text
                : EditorTextBox.SelectedText;

            textToRead = NormalizeTextForSpeech(textToRead);

            // The emptiness check runs after normalization, so text that normalizes to whitespace
            // is reported as having nothing to read.
            if (string.IsNullOrWhiteSpace(textToRead))
            {
                StatusTextBlock.Text = "Seslendirilecek metin yok";
                return;
            }

            SpeechVoiceSelection voice = ResolveSpeechVoiceForText(textToRead);

            // ResolveSpeechVoiceForText falls back to an unavailable selection rather than null,
            // so the IsAvailable test is the case that normally stops here.
            if (voice == null || !voice.IsAvailable)
            {
                StatusTextBlock.Text = "Bu metin için uygun Windows sesi bulunamadı | Windows Dil ayarlarından konuşma paketini yükleyin";
                return;
            }

            // Any reading already in progress on either engine is stopped first, so two voices
            // never talk over each other.
            StopAllSpeech();

            if (voice.UseOneCore && voice.OneCoreVoice != null)
            {
                // The active OneCore voice is kept in shared fields so that other members of the
                // class can reach it after this handler returns.
                _oneCoreSpeechVoice = voice.OneCoreVoice;
                _useOneCoreSpeechVoice = true;
                ApplySpeechRateToOneCoreVoice(voice.OneCoreVoice);

                Task.Run(() =>
                {
                    try
                    {
                        dynamic oneCoreVoice = voice.OneCoreVoice;
                        // Flag value 0 makes the COM Speak call return only when reading ends, so
                        // "completed" follows the speech; the call runs on a worker thread so the
                        // UI stays responsive, and status updates go back through the Dispatcher.
                        oneCoreVoice.Speak(textToRead, 0);
                        Dispatcher.Invoke(() =>
                        {
                            StatusTextBlock.Text = "Seslendirme tamamlandı";
                        });
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            StatusTextBlock.Text = "Seslendirme başlatılamadı: " + ex.Message;
                        });
                    }
                });
            }
            else
            {
                // The SAPI branch clears the OneCore fields, so at most one engine is marked
                // active.
                _useOneCoreSpeechVoice = false;
                _oneCoreSpeechVoice = null;

                _speechSynthesizer.SelectVoice(voice.VoiceName);
                ApplySpeechRate();
                // SpeakAsync returns at once; this branch sets no completion status of its own,
                // and SpeechSynthesizer_SpeakCompleted writes one when it receives a completion
                // event.
                _speechSynthesizer.SpeakAsync(textToRead);
            }

            // This status is written right after reading starts; on the OneCore path the worker
            // thread later replaces it with the completed or failed message.
            string speechSourceText = string.IsNullOrWhiteSpace(EditorTextBox.SelectedText)
                ? "Metin seslendiriliyor"
                : "Seçili metin seslendiriliyor";

            string speechRateText = GetSpeechRateDisplayText();

            // The language code is shown only when a voice name exists, for example "Seçili metin
            // seslendiriliyor | Dil: TR | Ses: <voice> | Hız: <rate>".
            StatusTextBlock.Text = string.IsNullOrWhiteSpace(voice.VoiceName)
                ? speechSourceText + " | Hız: " + speechRateText
                : speechSourceText +
                  " | Dil: " + voice.LanguageCode.ToUpperInvariant() +
                  " | Ses: " + voice.VoiceName +
                  " | Hız: " + speechRateText;
        }


        /// <summary>
        /// Stops whichever engine is speaking, then sets a stopped status.
        /// </summary>
        private void StopSpeakingButton_Click(object sender, RoutedEventArgs e)
        {
            StopAllSpeech();
            StatusTextBlock.Text = "Seslendirme durduruldu";
        }


        private void SpeechSynthesizer_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // The event argument is read inside a Dispatcher.Invoke call, so the status update
            // runs on the UI thread whichever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                // A cancelled run leaves the current status, such as the stop message, in place.
                if (e.Cancelled)
                {
                    return;
                }

                StatusTextBlock.Text = "Seslendirme tamamlandı";
            });
        }

        /// <summary>
        /// Builds the voice tables and selects an initial SAPI voice, returning whether any Turkish
        /// voice exists and the name to show as default (Turkish first, then English, empty if
        /// neither).
        /// </summary>
        private (bool TurkishVoiceAvailable, string DefaultVoiceName) ConfigureSpeechSynthesizer()
        {
            List<VoiceInfo> installedVoices = _speechSynthesizer.GetInstalledVoices()
                .Select(item => item.VoiceInfo)
                .ToList();

            RegisterSapiVoice("en", installedVoices);
            RegisterSapiVoice("tr", installedVoices);
            RegisterSapiVoice("az", installedVoices);

            // OneCore lookup is tried only for languages with no SAPI voice, so a language never
            // gets entries from both sources here.
            if (!_sapiSpeechVoiceNames.ContainsKey("tr"))
            {
                TryConfigureOneCoreVoice("tr", out _);
            }

            if (!_sapiSpeechVoiceNames.ContainsKey("en"))
            {
                TryConfigureOneCoreVoice("en", out _);
            }

            if (!_sapiSpeechVoiceNames.ContainsKey("az"))
            {
                TryConfigureOneCoreVoice("az", out _);
            }

            bool turkishVoiceAvailable = _sapiSpeechVoiceNames.ContainsKey("tr") ||
                                         _oneCoreSpeechVoices.ContainsKey("tr");

            string defaultVoiceName = GetSpeechVoiceName("tr");
            if (string.IsNullOrWhiteSpace(defaultVoiceName))
            {
                defaultVoiceName = GetSpeechVoiceName("en");
            }

            // Only a SAPI voice can be preselected on the synthesizer; if tr and en exist only as
            // OneCore voices, the synthesizer's own default voice stays selected.
            if (_sapiSpeechVoiceNames.TryGetValue("tr", out string initialVoiceName))
            {
                _useOneCoreSpeechVoice = false;
                _speechSynthesizer.SelectVoice(initialVoiceName);
            }
            else if (_sapiSpeechVoiceNames.TryGetValue("en", out string initialEnglishVoiceName))
            {
                _useOneCoreSpeechVoice = false;
                _speechSynthesizer.SelectVoice(initialEnglishVoiceName);
            }

            _speechSynthesizer.Volume = 95;
            return (turkishVoiceAvailable, defaultVoiceName);
        }

        /// <summary>
        /// Records the first installed voice for a language; an existing entry is never
        /// overwritten, so a second call for the same code does nothing.
        /// </summary>
        private void RegisterSapiVoice(string languageCode, IEnumerable<VoiceInfo> installedVoices)
        {
            if (_sapiSpeechVoiceNames.ContainsKey(languageCode))
            {
                return;
            }

            // Matching the voice culture's two-letter code comes first; the fallback passes an
            // empty language so only the voice name is checked against keywords.
            VoiceInfo selectedVoice = installedVoices.FirstOrDefault(item =>
                item.Culture != null &&
                item.Culture.TwoLetterISOLanguageName.Equals(languageCode, StringComparison.OrdinalIgnoreCase)) ??
                installedVoices.FirstOrDefault(item => IsVoiceForLanguage(languageCode, string.Empty, item.Name));

            if (selectedVoice != null)
            {
                _sapiSpeechVoiceNames[languageCode] = selectedVoice.Name;
            }
        }

        /// <summary>
        /// Looks for the first OneCore voice token matching the language and stores a configured
        /// SpVoice for it, returning true and its display name; on no match or any error it returns
        /// false with an empty name.
        /// </summary>
        private bool TryConfigureOneCoreVoice(string languageCode, out string voiceName)
        {
            voiceName = string.Empty;
            languageCode = NormalizeTranslationLanguageCode(languageCode);

            try
            {
                Type categoryType = Type.GetTypeFromProgID("SAPI.SpObjectTokenCategory");
                Type spVoiceType = Type.GetTypeFromProgID("SAPI.SpVoice");

                // If either COM class is not registered, OneCore voices cannot be used, so nothing
                // is stored.
                if (categoryType == null || spVoiceType == null)
                {
                    return false;
                }

                dynamic category = Activator.CreateInstance(categoryType);
                category.SetId(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices", false);

                dynamic tokens = category.EnumerateTokens();
                // Enumeration stops at the first matching token, so later tokens for the same
                // language are ignored.
                foreach (dynamic token in tokens)
                {
                    // SafeToString turns a failing attribute read into an empty string, so one
                    // unreadable token is skipped instead of ending the loop through the outer
                    // catch.
                    string language = SafeToString(() => token.GetAttribute("Language"));
                    string description = SafeToString(() => token.GetDescription());

                    if (!IsVoiceForLanguage(languageCode, language, description))
                    {
                        continue;
                    }

                    dynamic spVoice = Activator.CreateInstance(spVoiceType);
                    spVoice.Voice = token;
                    spVoice.Volume = 95;

                    _oneCoreSpeechVoices[languageCode] = spVoice;

                    // When the token has no description, a generated name is used, e.g. "TR
                    // Windows sesi" for tr.
                    voiceName = string.IsNullOrWhiteSpace(description)
                        ? languageCode.ToUpperInvariant() + " Windows sesi"
                        : description;

                    _oneCoreSpeechVoiceNames[languageCode] = voiceName;
                    return true;
                }
            }
            catch
            {
                // A COM failure also clears the active OneCore voice, so the class no longer marks
                // OneCore as the engine in use.
                _oneCoreSpeechVoice = null;
                _useOneCoreSpeechVoice = false;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a voice belongs to a language, first by a hex code inside the token's
        /// language attribute, then by keywords in its description or name.
        /// </summary>
        private bool IsVoiceForLanguage(string languageCode, string language, string description)
        {
            languageCode = NormalizeTranslationLanguageCode(languageCode);

            if (!string.IsNullOrWhiteSpace(language))
            {
                // Semicolons are removed before the substring search; for tr, an attribute of
                // "41F;" becomes "41F", which contains "41f" ignoring case, so it matches.
                string cleanLanguage = language.Replace(";", string.Empty).Trim();
                string languageHex = GetSpeechLanguageHex(languageCode);

                if (!string.IsNullOrWhiteSpace(languageHex) &&
                    cleanLanguage.IndexOf(languageHex, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                return false;
            }

            if (languageCode == "tr")
            {
                return description.IndexOf("Turkish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       description.IndexOf("Tolga", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       description.IndexOf("Emel", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (languageCode == "az")
            {
                return description.IndexOf("Azerbaijani", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       description.IndexOf("Azeri", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Any code other than tr and az is tested against the English keywords, including
            // language, region and some voice names.
            return description.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   description.IndexOf("United States", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   description.IndexOf("United Kingdom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   description.IndexOf("Zira", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   description.IndexOf("David", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   description.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the hex string that IsVoiceForLanguage looks for in a token's language
        /// attribute; codes outside tr, az and en get an empty string, which turns off the
        /// attribute check.
        /// </summary>
        private static string GetSpeechLanguageHex(string languageCode)
        {
            switch (NormalizeTranslationLanguageCode(languageCode))
            {
                case "tr":
                    return "41f";
                case "az":
                    return "42c";
                case "en":
                    return "409";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// SAPI names win over OneCore names for the same language; an empty string means no voice
        /// of either kind was found.
        /// </summary>
        private string GetSpeechVoiceName(string languageCode)
        {
            languageCode = NormalizeTranslationLanguageCode(languageCode);

            if (_sapiSpeechVoiceNames.TryGetValue(languageCode, out string sapiVoiceName))
            {
                return sapiVoiceName;
            }

            if (_oneCoreSpeechVoiceNames.TryGetValue(languageCode, out string oneCoreVoiceName))
            {
                return oneCoreVoiceName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries voices in this order: the detected language (or the UI language when detection
        /// returns blank), Turkish only when the detected language is az, then English, then
        /// Turkish. If Turkish is also missing, the last call returns an unavailable selection,
        /// which the caller reports to the user.
        /// </summary>
        private SpeechVoiceSelection ResolveSpeechVoiceForText(string text)
        {
            string probableLanguage = DetectProbableLanguage(text);

            if (string.IsNullOrWhiteSpace(probableLanguage))
            {
                probableLanguage = NormalizeTranslationLanguageCode(_localizationService.CurrentLanguageCode);
            }

            SpeechVoiceSelection selectedVoice = ResolveSpeechVoice(probableLanguage);

            if (selectedVoice.IsAvailable)
            {
                return selectedVoice;
            }

            if (probableLanguage == "az")
            {
                selectedVoice = ResolveSpeechVoice("tr");
                if (selectedVoice.IsAvailable)
                {
                    return selectedVoice;
                }
            }

            selectedVoice = ResolveSpeechVoice("en");
            if (selectedVoice.IsAvailable)
            {
                return selectedVoice;
            }

            return ResolveSpeechVoice("tr");
        }

        /// <summary>
        /// Builds a selection from the stored tables: a named SAPI voice first, then a stored
        /// OneCore voice object, otherwise an unavailable selection that carries only the language
        /// code.
        /// </summary>
        private SpeechVoiceSelection ResolveSpeechVoice(string languageCode)
        {
            languageCode = NormalizeTranslationLanguageCode(languageCode);

            if (_sapiSpeechVoiceNames.TryGetValue(languageCode, out string sapiVoiceName) &&
                !string.IsNullOrWhiteSpace(sapiVoiceName))
            {
                return new SpeechVoiceSelection
                {
                    IsAvailable = true,
                    UseOneCore = false,
                    VoiceName = sapiVoiceName,
                    LanguageCode = languageCode
                };
            }

            if (_oneCoreSpeechVoices.TryGetValue(languageCode, out object oneCoreVoice) &&
                oneCoreVoice != null)
            {
                return new SpeechVoiceSelection
                {
                    IsAvailable = true,
                    UseOneCore = true,
                    OneCoreVoice = oneCoreVoice,
                    VoiceName = GetSpeechVoiceName(languageCode),
                    LanguageCode = languageCode
                };
            }

            return new SpeechVoiceSelection
            {
                IsAvailable = false,
                LanguageCode = languageCode
            };
        }

        /// <summary>
        /// Runs a getter and returns its value as invariant-culture text, or an empty string if the
        /// getter throws or the conversion gives null.
        /// </summary>
        private string SafeToString(Func<object> getter)
        {
            try
            {
                return Convert.ToString(getter(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
