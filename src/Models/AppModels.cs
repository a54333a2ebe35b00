/*
 * Plain data types that the rest of the application shares. They cover salt, hash and iteration
 * settings, a loaded note with its tags, links and headings, trash entries, the saved editor
 * session, search results, templates, version snapshots and the items of a tree view. Only
 * AuthSettings carries DataContract attributes, so DataContractSerializer writes just its three
 * DataMember properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace NotDefteri.Models
{
    /// <summary>
    /// DataContractSerializer writes only the members marked DataMember, so a new property added
    /// without the attribute is not stored. Salt and hash are held as Base64 text.
    /// </summary>
    [DataContract]
    public class AuthSettings
    {
        [DataMember]
        public string SaltBase64 { get; set; } = string.Empty;

        [DataMember]
        public string HashBase64 { get; set; } = string.Empty;

        [DataMember]
        public int IterationCount { get; set; }
    }

    /// <summary>
    /// The list properties start as empty lists rather than null, so code that reads a new instance
    /// can enumerate them at once.
    /// </summary>
    public class NoteDocument
    {
        public string FilePath { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public List<string> Tags { get; set; } = new List<string>();
        public List<string> Links { get; set; } = new List<string>();
        public List<NoteHeading> Headings { get; set; } = new List<NoteHeading>();
        public DateTime ModifiedAt { get; set; }
    }

    /// <summary>
    /// DaysRemaining is a stored value that is not worked out from DeletedAtUtc in this type.
    /// IsDirectory tells a folder entry from a single item.
    /// </summary>
    public sealed class TrashEntry
    {
        public string EntryId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string OriginalRelativePath { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public DateTime DeletedAtUtc { get; set; }
        public int DaysRemaining { get; set; }
    }

    /// <summary>
    /// These initializers are the values a new session starts with, for example font size 22, a
    /// 2-second autosave interval and reopening the last note on launch.
    /// </summary>
    public class EditorSession
    {
        public string CurrentNotePath { get; set; } = string.Empty;
        public string SearchText { get; set; } = string.Empty;
        public string SelectedTag { get; set; } = string.Empty;
        public bool PreviewVisible { get; set; } = true;
        public double FontSize { get; set; } = 22;
        public string EditorFontFamily { get; set; } = "Georgia";
        public string LanguageCode { get; set; } = "tr";
        public string ThemeCode { get; set; } = "gold";
        public double SpeechRate { get; set; } = 45;
        public int AutosaveIntervalSeconds { get; set; } = 2;
        public bool ReopenLastNoteOnLaunch { get; set; } = true;
        public string VaultRootPath { get; set; } = string.Empty;
        public bool FocusModeEnabled { get; set; }
    }

    /// <summary>
    /// No range is enforced on Level or LineNumber; whatever the caller sets is kept.
    /// </summary>
    public class NoteHeading
    {
        public string Text { get; set; } = string.Empty;
        public int Level { get; set; }
        public int LineNumber { get; set; }
    }

    /// <summary>
    /// DisplayLabel is computed from CreatedAt on every read, in year-month-day order with 24-hour
    /// time.
    /// </summary>
    public class NoteVersion
    {
        public string DisplayLabel => CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
        public string SnapshotPath { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public class SearchResult
    {
        public string NotePath { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Excerpt { get; set; } = string.Empty;
        public string MatchType { get; set; } = string.Empty;
        public DateTime ModifiedAt { get; set; }

        /// <summary>
        /// Lists with no item template show this text. A Title of "Notes" with MatchType "tag"
        /// shows as "Notes [tag]".
        /// </summary>
        public override string ToString()
        {
            return Title + " [" + MatchType + "]";
        }
    }

    public class TemplateDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// Lets a list or combo box show the template's name without an item template.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// One node type serves folders, headings, trash items and other entries, told apart by
    /// IsFolder, IsHeading and IsTrashItem. HasBadge is true only when BadgeText has non-whitespace
    /// characters. Children is an ObservableCollection, so a bound tree updates when nodes are
    /// added or removed.
    /// </summary>
    public class VaultItem
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public string IconGlyph { get; set; } = string.Empty;
        public string IconFontFamily { get; set; } = "Segoe UI";
        public string IconBackground { get; set; } = "#EEF2F7";
        public string IconForeground { get; set; } = "#5B6470";
        public string IconBorderBrush { get; set; } = "#D7DEE8";
        public bool IsFolder { get; set; }
        public bool IsHeading { get; set; }
        public int LineNumber { get; set; }
        public string SecondaryText { get; set; } = string.Empty;
        public string MetaSummary { get; set; } = string.Empty;
        public string BadgeText { get; set; } = string.Empty;
        public bool HasBadge => !string.IsNullOrWhiteSpace(BadgeText);
        public ObservableCollection<VaultItem> Children { get; set; } = new ObservableCollection<VaultItem>();
        public bool IsTrashItem { get; set; }
        public string TrashEntryId { get; set; } = string.Empty;

        public string DisplayLabel => Name;
    }
}
