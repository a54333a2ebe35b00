/*
 * Serves user-interface text in Turkish, English and Azerbaijani from in-memory tables. The tables
 * are keyed first by language code and then by string key. SetLanguage picks the active code and
 * turns any unknown code into Turkish; that code is shared state read by every later call. Get
 * looks a key up in the active table, then in the Turkish table, and finally returns the key
 * itself, so a non-null key never yields null. Format runs the resolved text through string.Format
 * with the culture GetCulture picks for the active code, so dates and numbers in placeholders
 * follow that language.
 */
using System.Collections.Generic;
using System.Globalization;

namespace NotDefteri.Services
{
    /// <summary>
    /// Holds one active language at a time. Each instance builds its own copy of the tables and
    /// keeps its own current code, so two instances can be set to different languages
    /// independently. Nothing here locks, so language changes and lookups from several threads are
    /// not coordinated by this class.
    /// </summary>
    public sealed class LocalizationService
    {
        /// <summary>
        /// Outer keys are the only language codes SetLanguage accepts (tr, en, az). Inner keys are
        /// the resource names callers pass to Get and Format. Both levels use the default ordinal,
        /// case-sensitive string comparer, so "EN" or "bold" do not match. Values containing {n}
        /// slots are composite-format templates for Format. Slot numbers are tied to argument
        /// positions, not to word order, so a translation may reorder them: the English
        /// DeleteConfirm puts {1} before {0}, yet one argument list fits every language. The az
        /// table holds a smaller key set, and any key absent from it resolves through the Turkish
        /// table in Get.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _strings =
            new Dictionary<string, Dictionary<string, string>>
            {
                ["tr"] = new Dictionary<string, string>
                {
                    ["WindowTitle"] = "SellaNo",
                    ["BrandNamePrimary"] = "Jalroto",
                    ["BrandNameAccent"] = "Notlar",
                    ["BrandTagline"] = "akıllı not alanın",
                    ["WeeklyPlan"] = "Haftalık Plan",
                    ["SearchTooltip"] = "Notlarda ara",
                    ["WeeklyPlanTooltip"] = "Haftalık plan sayfası oluştur",
                    ["FontDecreaseTooltip"] = "Yazıyı küçült",
                    ["FontIncreaseTooltip"] = "Yazıyı büyüt",
                    ["Styles"] = "Stiller",
                    ["StylesTooltip"] = "Yazı stilleri",
                    ["Bold"] = "Kalın",
                    ["BoldTooltip"] = "Seçili kelimeyi kalınlaştır",
                    ["Translate"] = "Çevir TR",
                    ["TranslateTooltip"] = "Seçili İngilizce metni Türkçeye çevir",
                    ["Speak"] = "Oku",
                    ["SpeakTooltip"] = "Metni seslendir",
                    ["Stop"] = "Dur",
                    ["StopSpeakTooltip"] = "Seslendirmeyi durdur",
                    ["ReadingMode"] = "Okuma",
                    ["ReadingModeTooltip"] = "Okuma modunu aç",
                    ["Topic"] = "Konu",
                    ["TopicTooltip"] = "Yeni konu oluştur",
                    ["Note"] = "Not",
                    ["NoteTooltip"] = "Yeni not oluştur",
                    ["Rename"] = "Adlandır",
                    ["RenameTooltip"] = "Seçili konuyu veya notu adlandır",
                    ["Save"] = "Kaydet",
                    ["SaveTooltip"] = "Kaydet",
                    ["Refresh"] = "Yenile",
                    ["RefreshTooltip"] = "Arayüzü yenile (Ctrl+Shift+R)",
                    ["Language"] = "Dil",
                    ["LanguageTooltip"] = "Uygulama dilini değiştir",
                    ["ThemeTooltip"] = "Temayı değiştir",
                    ["Trash"] = "Çöp Kutusu",
                    ["TrashTooltip"] = "Çöp kutusunu aç",
                    ["TrashMeta"] = "{0} öğe  •  15 gün sonra kalıcı silinir",
                    ["TrashInfo"] = "Silinen notlar 15 gün burada tutulur.",
                    ["TrashEmpty"] = "Çöp kutusu şu anda boş.",
                    ["TrashOriginalPath"] = "Konum: {0}",
                    ["TrashDeletedAt"] = "Silinme: {0:dd MMM yyyy HH:mm}",
                    ["TrashDaysRemaining"] = "Kalan süre: {0} gün",
                    ["TrashStatus"] = "Çöp kutusu açıldı",
                    ["NotesStatus"] = "Not alanına dönüldü",
                    ["BackToNotes"] = "Notlara Dön",
                    ["BackToNotesTooltip"] = "Normal not alanına geri dön",
                    ["TrashItemOpened"] = "Çöp kutusu notu açıldı",
                    ["TrashRestoreSelectFirst"] = "Önce geri yüklenecek çöp kutusu notunu seçin",
                    ["TrashRestored"] = "Geri yüklendi: {0}",
                    ["TrashRestoreFailed"] = "Çöp kutusu notu geri yüklenemedi",
                    ["Restore"] = "Geri Yükle",
                    ["RestoreTooltip"] = "Bu notu çöp kutusundan geri yükle",
                    ["Settings"] = "Ayarlar",
                    ["SettingsTooltip"] = "Ayarlar sayfasını aç",
                    ["SettingsMeta"] = "Bu alan şimdilik boş",
                    ["SettingsEmpty"] = "Bu sayfa şimdilik boş. Ne yapacağımıza birlikte karar veririz.",
                    ["SettingsStatus"] = "Ayarlar sayfası açıldı",
                    ["GoldTheme"] = "Gold",
                    ["LightTheme"] = "Açık",
                    ["DarkTheme"] = "Koyu",
                    ["Turkish"] = "Türkçe",
                    ["English"] = "English",
                    ["Azerbaijani"] = "Azərbaycanca",
                    ["Explorer"] = "GEZGİN",
                    ["NoNoteTitle"] = "Henüz not yok",
                    ["CleanStart"] = "Temiz başlangıç hazır",
                    ["CreateFirstTopic"] = "İlk konunu soldan oluşturabilirsin",
                    ["NoStats"] = "0 kelime  •  0 bağlantı  •  0 etiket",
                    ["Ready"] = "Hazır",
                    ["NoMetrics"] = "0 kelime | 0 bağlantı | 0 etiket",
                    ["ReadingModeDefaultTitle"] = "Okuma modu",
                    ["ReadingModeDefaultMeta"] = "Dikkat dağıtmayan sesli okuma deneyimi",
                    ["ReadingModeDefaultContent"] = "Bir not açtığında burada büyük tipografi ile akıcı okuma görünümü açılacak.",
                    ["Start"] = "Başlat",
                    ["Close"] = "Kapat",
                    ["PlannerOpenNote"] = "Notu Aç",
                    ["WeekView"] = "Hafta görünümü",
                    ["WeekMonday"] = "Pazartesi",
                    ["WeekTuesday"] = "Salı",
                    ["WeekWednesday"] = "Çarşamba",
                    ["WeekThursday"] = "Perşembe",
                    ["WeekFriday"] = "Cuma",
                    ["WeekSaturday"] = "Cumartesi",
                    ["WeekSunday"] = "Pazar",
                    ["ContextNewNote"] = "Yeni not oluştur",
                    ["ContextChildNote"] = "Alt not oluştur",
                    ["ContextChildTopic"] = "Alt konu oluştur",
                    ["ContextNewTopic"] = "Yeni konu oluştur",
                    ["ContextRename"] = "Yeniden adlandır",
                    ["ContextDelete"] = "Sil",
                    ["AllTags"] = "Tüm etiketler",
                    ["NoTagsYet"] = "Henüz etiket yok.",
                    ["ViewRefreshed"] = "Görünüm yenilendi",
                    ["NoteOpened"] = "Not açıldı",
                    ["NoTag"] = "Etiket yok",
                    ["NoValue"] = "yok",
                    ["MetricsFormat"] = "{0} kelime | {1} bağlantı | {2} etiket",
                    ["VisibleStatsFormat"] = "{0} kelime  •  {1} bağlantı  •  {2} etiket",
                    ["VisibleMetaFormat"] = "{0:dd MMM yyyy HH:mm}  •  {1}  •  {2} başlık",
                    ["Untagged"] = "etiketsiz",
                    ["ReadingMetaFormat"] = "Ses: {0}  •  Hız: {1}  •  {2:dd MMM yyyy}",
                    ["ReadyVoice"] = "Hazır",
                    ["MetadataFormat"] = "Başlık: {0}\nDeğiştirilme: {1:G}\nEtiketler: {2}\nBağlantılar: {3}\nBaşlık sayısı: {4}\nSürüm sayısı: {5}",
                    ["PreviewDisabled"] = "Önizleme kapalı.",
                    ["SaveNoteFirst"] = "Önce bir not açın veya oluşturun.",
                    ["Saved"] = "Kaydedildi",
                    ["Creating"] = "Düzenleniyor...",
                    ["Autosaved"] = "Otomatik kaydedildi",
                    ["LanguageChanged"] = "Dil değiştirildi: {0}",
                    ["ThemeChanged"] = "Tema değiştirildi: {0}",
                    ["CreateTopicTitle"] = "Yeni konu",
                    ["CreateTopicPrompt"] = "Konu adını yaz",
                    ["CreateTopicDefault"] = "Yeni Konu",
                    ["CreateTopicCanceled"] = "Konu oluşturma iptal edildi",
                    ["CreateTopicCreated"] = "Konu oluşturuldu: {0}",
                    ["CreateSubtopicSelectFirst"] = "Alt konu eklemek için önce bir konu seçin",
                    ["CreateSubtopicTitle"] = "Alt konu",
                    ["CreateSubtopicPrompt"] = "Alt konu adını yaz",
                    ["CreateSubtopicDefault"] = "Yeni Alt Konu",
                    ["CreateSubtopicCanceled"] = "Alt konu oluşturma iptal edildi",
                    ["CreateSubtopicCreated"] = "Alt konu oluşturuldu: {0}",
                    ["RenameSelectFirst"] = "Adlandırmak için bir konu veya not seçin",
                    ["RenameTopicTitle"] = "Konuyu adlandır",
                    ["RenameNoteTitle"] = "Notu adlandır",
                    ["RenamePrompt"] = "Yeni adı yaz",
                    ["RenameUnchanged"] = "Ad değişmedi",
                    ["RenameTopicUpdated"] = "Konu adı güncellendi: {0}",
                    ["RenameNoteUpdated"] = "Not adı güncellendi: {0}",
                    ["DeleteSelectFirst"] = "Silmek için bir konu veya not seçin",
                    ["DeleteTopicType"] = "konuyu",
                    ["DeleteNoteType"] = "notu",
                    ["DeleteConfirm"] = "'{0}' {1} çöp kutusuna göndermek istediğine emin misin?",
                    ["DeleteConfirmTitle"] = "Silme Onayı",
                    ["DeleteTopicDone"] = "Konu çöp kutusuna taşındı: {0}",
                    ["DeleteNoteDone"] = "Not çöp kutusuna taşındı: {0}",
                    ["WeeklyPlanSaved"] = "Haftalık plan kaydedildi",
                    ["TranslationNoSelection"] = "Önce çevrilecek metni seçin",
                    ["TranslationInProgress"] = "Çeviri yapılıyor...",
                    ["TranslationDone"] = "Seçili metin çevrildi",
                    ["TranslationFailed"] = "Çeviri yapılamadı: {0}"
                },
                ["en"] = new Dictionary<string, string>
                {
                    ["WindowTitle"] = "SellaNo",
                    ["BrandNamePrimary"] = "Jalroto",
                    ["BrandNameAccent"] = "Notlar",
                    ["BrandTagline"] = "smart note space",
                    ["WeeklyPlan"] = "Weekly Plan",
                    ["SearchTooltip"] = "Search notes",
                    ["WeeklyPlanTooltip"] = "Create weekly planner page",
                    ["FontDecreaseTooltip"] = "Decrease text size",
                    ["FontIncreaseTooltip"] = "Increase text size",
                    ["Styles"] = "Styles",
                    ["StylesTooltip"] = "Text styles",
                    ["Bold"] = "Bold",
                    ["BoldTooltip"] = "Bold the selected word",
                    ["Translate"] = "Çevir TR",
                    ["TranslateTooltip"] = "Translate the selected English text into Turkish",
                    ["Speak"] = "Read",
                    ["SpeakTooltip"] = "Read the text aloud",
                    ["Stop"] = "Stop",
                    ["StopSpeakTooltip"] = "Stop speech",
                    ["ReadingMode"] = "Reading",
                    ["ReadingModeTooltip"] = "Open reading mode",
                    ["Topic"] = "Topic",
                    ["TopicTooltip"] = "Create a new topic",
                    ["Note"] = "Note",
                    ["NoteTooltip"] = "Create a new note",
                    ["Rename"] = "Rename",
                    ["RenameTooltip"] = "Rename the selected topic or note",
                    ["Save"] = "Save",
                    ["SaveTooltip"] = "Save",
                    ["Refresh"] = "Refresh",
                    ["RefreshTooltip"] = "Refresh the interface (Ctrl+Shift+R)",
                    ["Language"] = "Language",
                    ["LanguageTooltip"] = "Change the app language",
                    ["ThemeTooltip"] = "Change the theme",
                    ["Trash"] = "Trash",
                    ["TrashTooltip"] = "Open trash",
                    ["TrashMeta"] = "{0} items  •  permanently deleted after 15 days",
                    ["TrashInfo"] = "Deleted notes stay here for 15 days.",
                    ["TrashEmpty"] = "Trash is empty right now.",
                    ["TrashOriginalPath"] = "Location: {0}",
                    ["TrashDeletedAt"] = "Deleted at: {0:dd MMM yyyy HH:mm}",
                    ["TrashDaysRemaining"] = "Time left: {0} days",
                    ["TrashStatus"] = "Trash opened",
                    ["NotesStatus"] = "Returned to notes",
                    ["BackToNotes"] = "Back to Notes",
                    ["BackToNotesTooltip"] = "Return to the normal notes area",
                    ["TrashItemOpened"] = "Trash note opened",
                    ["TrashRestoreSelectFirst"] = "Select a trash note to restore first",
                    ["TrashRestored"] = "Restored: {0}",
                    ["TrashRestoreFailed"] = "Trash note could not be restored",
                    ["Restore"] = "Restore",
                    ["RestoreTooltip"] = "Restore this note from trash",
                    ["Settings"] = "Settings",
                    ["SettingsTooltip"] = "Open settings page",
                    ["SettingsMeta"] = "This area is empty for now",
                    ["SettingsEmpty"] = "This page is intentionally empty for now. We can decide together what belongs here.",
                    ["SettingsStatus"] = "Settings page opened",
                    ["GoldTheme"] = "Gold",
                    ["LightTheme"] = "Light",
                    ["DarkTheme"] = "Dark",
                    ["Turkish"] = "Türkçe",
                    ["English"] = "English",
                    ["Azerbaijani"] = "Azerbaijani",
                    ["Explorer"] = "EXPLORER",
                    ["NoNoteTitle"] = "No note yet",
                    ["CleanStart"] = "Clean start is ready",
                    ["CreateFirstTopic"] = "Create your first topic from the left",
                    ["NoStats"] = "0 words  •  0 links  •  0 tags",
                    ["Ready"] = "Ready",
                    ["NoMetrics"] = "0 words | 0 links | 0 tags",
                    ["ReadingModeDefaultTitle"] = "Reading mode",
                    ["ReadingModeDefaultMeta"] = "A distraction-free reading experience",
                    ["ReadingModeDefaultContent"] = "When you open a note, a large and fluid reading view will appear here.",
                    ["Start"] = "Start",
                    ["Close"] = "Close",
                    ["PlannerOpenNote"] = "Open Note",
                    ["WeekView"] = "Week view",
                    ["WeekMonday"] = "Monday",
                    ["WeekTuesday"] = "Tuesday",
                    ["WeekWednesday"] = "Wednesday",
                    ["WeekThursday"] = "Thursday",
                    ["WeekFriday"] = "Friday",
                    ["WeekSaturday"] = "Saturday",
                    ["WeekSunday"] = "Sunday",
                    ["ContextNewNote"] = "Create new note",
                    ["ContextChildNote"] = "Create sub-note",
                    ["ContextChildTopic"] = "Create sub-topic",
                    ["ContextNewTopic"] = "Create new topic",
                    ["ContextRename"] = "Rename",
                    ["ContextDelete"] = "Delete",
                    ["AllTags"] = "All tags",
                    ["NoTagsYet"] = "No tags yet.",
                    ["ViewRefreshed"] = "View refreshed",
                    ["NoteOpened"] = "Note opened",
                    ["NoTag"] = "No tags",
                    ["NoValue"] = "none",
                    ["MetricsFormat"] = "{0} words | {1} links | {2} tags",
                    ["VisibleStatsFormat"] = "{0} words  •  {1} links  •  {2} tags",
                    ["VisibleMetaFormat"] = "{0:dd MMM yyyy HH:mm}  •  {1}  •  {2} headings",
                    ["Untagged"] = "untagged",
                    ["ReadingMetaFormat"] = "Voice: {0}  •  Speed: {1}  •  {2:dd MMM yyyy}",
                    ["ReadyVoice"] = "Ready",
                    ["MetadataFormat"] = "Title: {0}\nModified: {1:G}\nTags: {2}\nLinks: {3}\nHeading count: {4}\nVersion count: {5}",
                    ["PreviewDisabled"] = "Preview is disabled.",
                    ["SaveNoteFirst"] = "Open or create a note first.",
                    ["Saved"] = "Saved",
                    ["Creating"] = "Editing...",
                    ["Autosaved"] = "Autosaved",
                    ["LanguageChanged"] = "Language changed: {0}",
                    ["ThemeChanged"] = "Theme changed: {0}",
                    ["CreateTopicTitle"] = "New topic",
                    ["CreateTopicPrompt"] = "Enter the topic name",
                    ["CreateTopicDefault"] = "New Topic",
                    ["CreateTopicCanceled"] = "Topic creation canceled",
                    ["CreateTopicCreated"] = "Topic created: {0}",
                    ["CreateSubtopicSelectFirst"] = "Select a topic first to add a sub-topic",
                    ["CreateSubtopicTitle"] = "Sub-topic",
                    ["CreateSubtopicPrompt"] = "Enter the sub-topic name",
                    ["CreateSubtopicDefault"] = "New Sub-topic",
                    ["CreateSubtopicCanceled"] = "Sub-topic creation canceled",
                    ["CreateSubtopicCreated"] = "Sub-topic created: {0}",
                    ["RenameSelectFirst"] = "Select a topic or note to rename",
                    ["RenameTopicTitle"] = "Rename topic",
                    ["RenameNoteTitle"] = "Rename note",
                    ["RenamePrompt"] = "Enter the new name",
                    ["RenameUnchanged"] = "Name did not change",
                    ["RenameTopicUpdated"] = "Topic renamed: {0}",
                    ["RenameNoteUpdated"] = "Note renamed: {0}",
                    ["DeleteSelectFirst"] = "Select a topic or note to delete",
                    ["DeleteTopicType"] = "topic",
                    ["DeleteNoteType"] = "note",
                    ["DeleteConfirm"] = "Are you sure you want to send the {1} '{0}' to trash?",
                    ["DeleteConfirmTitle"] = "Delete Confirmation",
                    ["DeleteTopicDone"] = "Topic moved to trash: {0}",
                    ["DeleteNoteDone"] = "Note moved to trash: {0}",
                    ["WeeklyPlanSaved"] = "Weekly plan saved",
                    ["TranslationNoSelection"] = "Select text to translate first",
                    ["TranslationInProgress"] = "Translating...",
                    ["TranslationDone"] = "Selected text translated",
                    ["TranslationFailed"] = "Translation failed: {0}"
                },
                ["az"] = new Dictionary<string, string>
                {
                    ["WindowTitle"] = "SellaNo",
                    ["WeeklyPlan"] = "Həftəlik Plan",
                    ["WeeklyPlanTooltip"] = "Həftəlik plan səhifəsi yarat",
                    ["FontDecreaseTooltip"] = "Yazını kiçilt",
                    ["FontIncreaseTooltip"] = "Yazını böyüt",
                    ["Styles"] = "Stillər",
                    ["StylesTooltip"] = "Yazı stilləri",
                    ["Save"] = "Yadda saxla",
                    ["SaveTooltip"] = "Yadda saxla",
                    ["Close"] = "Bağla",
                    ["Language"] = "Dil",
                    ["LanguageTooltip"] = "Tətbiq dilini dəyiş",
                    ["ThemeTooltip"] = "Temanı dəyiş",
                    ["Trash"] = "Zibil Qutusu",
                    ["TrashTooltip"] = "Zibil qutusunu aç",
                    ["TrashMeta"] = "{0} element  •  15 gündən sonra tam silinir",
                    ["TrashInfo"] = "Silinən qeydlər burada 15 gün saxlanılır.",
                    ["TrashEmpty"] = "Zibil qutusu hazırda boşdur.",
                    ["TrashOriginalPath"] = "Yer: {0}",
                    ["TrashDeletedAt"] = "Silinmə vaxtı: {0:dd MMM yyyy HH:mm}",
                    ["TrashDaysRemaining"] = "Qalan vaxt: {0} gün",
                    ["TrashStatus"] = "Zibil qutusu açıldı",
                    ["NotesStatus"] = "Qeyd sahəsinə qayıdıldı",
                    ["BackToNotes"] = "Qeydlərə Qayıt",
                    ["BackToNotesTooltip"] = "Adi qeyd sahəsinə geri dön",
                    ["TrashItemOpened"] = "Zibil qutusu qeydi açıldı",
                    ["TrashRestoreSelectFirst"] = "Əvvəl bərpa ediləcək qeydi seçin",
                    ["TrashRestored"] = "Bərpa edildi: {0}",
                    ["TrashRestoreFailed"] = "Zibil qutusu qeydi bərpa edilə bilmədi",
                    ["Restore"] = "Bərpa Et",
                    ["RestoreTooltip"] = "Bu qeydi zibil qutusundan bərpa et",
                    ["Settings"] = "Ayarlar",
                    ["SettingsTooltip"] = "Ayarlar səhifəsini aç",
                    ["SettingsMeta"] = "Bu sahə hələlik boşdur",
                    ["SettingsEmpty"] = "Bu səhifə hələlik boşdur. Burada nə olacağına sonra qərar verərik.",
                    ["SettingsStatus"] = "Ayarlar səhifəsi açıldı",
                    ["GoldTheme"] = "Gold",
                    ["LightTheme"] = "Açıq",
                    ["DarkTheme"] = "Qaranlıq",
                    ["Turkish"] = "Türkçe",
                    ["English"] = "English",
                    ["Azerbaijani"] = "Azərbaycanca",
                    ["WeekMonday"] = "Bazar ertəsi",
                    ["WeekTuesday"] = "Çərşənbə axşamı",
                    ["WeekWednesday"] = "Çərşənbə",
                    ["WeekThursday"] = "Cümə axşamı",
                    ["WeekFriday"] = "Cümə",
                    ["WeekSaturday"] = "Şənbə",
                    ["WeekSunday"] = "Bazar",
                    ["WeeklyPlanSaved"] = "Həftəlik plan yadda saxlanıldı",
                    ["DeleteConfirm"] = "'{0}' adlı {1} zibil qutusuna göndərilsin?",
                    ["DeleteConfirmTitle"] = "Silmə Təsdiqi",
                    ["DeleteTopicDone"] = "Mövzu zibil qutusuna daşındı: {0}",
                    ["DeleteNoteDone"] = "Qeyd zibil qutusuna daşındı: {0}",
                    ["DeleteTopicType"] = "mövzu",
                    ["DeleteNoteType"] = "qeyd",
                    ["LanguageChanged"] = "Dil dəyişdirildi: {0}",
                    ["ThemeChanged"] = "Tema dəyişdirildi: {0}"
                }
            };

        /// <summary>
        /// Starts as Turkish and is written only by SetLanguage, which admits just codes present in
        /// _strings. So this property always names a table that exists. It is read on every Get,
        /// Format and GetCulture call rather than cached anywhere.
        /// </summary>
        public string CurrentLanguageCode { get; private set; } = "tr";

        /// <summary>
        /// Text already returned by Get or Format is a plain string and does not change after a
        /// later SetLanguage call. Anything shown on screen has to be fetched again to appear in
        /// the new language. GetCulture also follows the new code from the next call on.
        /// </summary>
        public void SetLanguage(string languageCode)
        {
            // Unknown codes fall back to Turkish instead of throwing. SetLanguage("de") and
            // SetLanguage("EN") both leave the code at "tr", while SetLanguage("az") is kept as
            // given. A null code makes ContainsKey throw ArgumentNullException before the property
            // is touched, so the previous language stays active.
            CurrentLanguageCode = _strings.ContainsKey(languageCode) ? languageCode : "tr";
        }

        /// <summary>
        /// Lookup order is the active table, then the Turkish table, then the key itself. Returning
        /// the key makes an unknown name show up as text instead of failing. Example with the
        /// language set to az: Get("Save") finds the az entry. Get("Bold") is absent from az and
        /// yields the Turkish value. Get("NoSuchKey") returns "NoSuchKey" unchanged. A null key
        /// throws ArgumentNullException from TryGetValue.
        /// </summary>
        public string Get(string key)
        {
            // Guards against a current code with no table by using the Turkish map for the first
            // lookup step. The later fallback then simply probes the same Turkish map again.
            if (!_strings.TryGetValue(CurrentLanguageCode, out var map))
            {
                map = _strings["tr"];
            }

            // When the active table is Turkish, the second probe repeats the first one and falls
            // straight through to returning the key. For en and az, a key present in neither the
            // active nor the Turkish table also ends up as the key itself.
            return map.TryGetValue(key, out var value)
                ? value
                : (_strings["tr"].TryGetValue(key, out var fallback) ? fallback : key);
        }

        /// <summary>
        /// Fills the {n} slots of the resolved template with args in order. Example under en:
        /// Format("TrashMeta", 3) resolves the English TrashMeta template, whose only slot is {0},
        /// and gives "3 items  •  permanently deleted after 15 days". A template with more slots
        /// than args throws FormatException. Extra args are ignored, which also covers the case
        /// where Get returned a bare key with no slots. Literal braces in a template would have to
        /// be doubled to survive string.Format.
        /// </summary>
        public string Format(string key, params object[] args)
        {
            // Lookup and culture are both read from CurrentLanguageCode in this one call, so they
            // match at the moment of formatting. Passing the culture makes slots such as {0:dd MMM
            // yyyy HH:mm} and {1:G} render month names, date order and number separators for the
            // active language. The same DateTime shows an English month abbreviation under en and
            // a Turkish one under tr.
            return string.Format(GetCulture(), Get(key), args);
        }

        /// <summary>
        /// Maps the active code to a specific culture by plain string comparison. Any code other
        /// than en or az, including the default tr, yields tr-TR. GetCultureInfo returns a cached
        /// read-only instance, so repeated calls hand out shared objects that callers cannot
        /// modify.
        /// </summary>
        public CultureInfo GetCulture()
        {
            // The comparison is ordinal and case-sensitive, consistent with the lower-case codes
            // that SetLanguage lets through.
            if (CurrentLanguageCode == "en")
            {
                // US English sets month-first order for the general "G" date pattern and period
                // decimal separators in Format output.
                return CultureInfo.GetCultureInfo("en-US");
            }

            if (CurrentLanguageCode == "az")
            {
                // Under az, this culture also applies to templates that Get took from the Turkish
                // table. For example, the Turkish VisibleMetaFormat text would carry an
                // Azerbaijani month abbreviation in its date slot.
                return CultureInfo.GetCultureInfo("az-AZ");
            }

            // Covers tr and any other value, matching the Turkish default that SetLanguage and Get
            // fall back to. Turkish culture also affects case-sensitive operations done with it,
            // such as upper-casing the letter i, if callers use it outside Format.
            return CultureInfo.GetCultureInfo("tr-TR");
        }
    }
}
