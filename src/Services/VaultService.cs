/*
 * Keeps a folder of Markdown notes on disk. It builds the display tree, searches and tags notes,
 * creates, renames, moves and deletes notes and folders, saves timestamped snapshots before an
 * overwrite, and runs a timed trash. A note can own two things that travel with it through rename,
 * trash and restore: a companion folder of the same name beside it, which holds its child notes,
 * and a snapshot folder mirrored under the root's ".history" folder at the note's relative path.
 * Each trash entry is a folder under ".trash" holding the payload, the optional companion and
 * history folders, and a four-line metadata file. Expired entries are purged on vault setup, on
 * tree loads, on trash reads and on each move to trash. Listing goes through the native find
 * calls, which skip reparse-point directories, and every recursive walk is bounded by a depth
 * limit and a set of visited paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NotDefteri.Models;

namespace NotDefteri.Services
{
    /// <summary>
    /// Managed image of the record that FindFirstFile and FindNextFile fill in. Sequential layout
    /// and the Unicode charset make the fields and the fixed-size character buffers match the
    /// wide-character native structure, so the fields must keep this order and these sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WIN32_FIND_DATA
    {
        /// <summary>
        /// Read as FileAttributes in EnumerateFileSystemEntries to tell directories and reparse
        /// points apart.
        /// </summary>
        public int dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        /// <summary>
        /// These fields are not read here, but they keep cFileName at its native offset.
        /// </summary>
        public int nFileSizeHigh;
        public int nFileSizeLow;
        public int dwReserved0;
        public int dwReserved1;
        /// <summary>
        /// This holds only the entry's name, up to 260 characters including the terminator, so
        /// EnumerateFileSystemEntries combines it with the folder that was searched.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// The only instance state is the root path and the markdown parser. Every operation reads the
    /// disk again, so nothing is cached between calls.
    /// </summary>
    public class VaultService
    {
        /// <summary>
        /// Snapshot root. It mirrors the vault's layout, so snapshots of "A/Note.md" live in
        /// ".history/A/Note". The tree hides it, and note enumeration skips it.
        /// </summary>
        private const string HistoryDirectoryName = ".history";
        private const string TrashDirectoryName = ".trash";
        /// <summary>
        /// Layout of one trash entry folder: "payload" holds the moved note or folder, "companion"
        /// the note's child folder, "history" its snapshot folder, and the meta file the four lines
        /// that ReadTrashEntry parses.
        /// </summary>
        private const string TrashPayloadDirectoryName = "payload";
        private const string TrashCompanionDirectoryName = "companion";
        private const string TrashHistoryDirectoryName = "history";
        private const string TrashMetadataFileName = "entry.meta";
        /// <summary>
        /// A dot-prefixed note inside a topic folder that holds the folder's own text.
        /// IsTreeVisibleNote keeps it out of the tree.
        /// </summary>
        private const string TopicContentFileName = ".topic.md";
        /// <summary>
        /// Caps recursion in every walk, together with the visited-path sets, so deep or looping
        /// folder structures end.
        /// </summary>
        private const int MaxVaultTraversalDepth = 64;
        /// <summary>
        /// Entries older than this many days are deleted by PurgeExpiredTrashItems. ReadTrashEntry
        /// counts down DaysRemaining from this figure.
        /// </summary>
        private const int TrashRetentionDays = 15;
        /// <summary>
        /// Older topic-content names, matched against the file name without its extension and
        /// ignoring case. GetOrCreateTopicContentNote tries them in this order.
        /// </summary>
        private static readonly string[] LegacyTopicContentNoteNames = new[] { "Genel Not", "Overview", "Umumi Qeyd" };
        private readonly MarkdownService _markdownService;
        /// <summary>
        /// The handle value FindFirstFile returns on failure or when nothing matches.
        /// </summary>
        private static readonly IntPtr InvalidFindHandle = new IntPtr(-1);

        /// <summary>
        /// Native directory search. A successful call returns a handle that FindNextFile advances
        /// and that FindClose must release.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Returns all bits set when the path is missing or cannot be read. SafeDirectoryExists and
        /// IsTraversableDirectory compare the result with InvalidFileAttributes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern FileAttributes GetFileAttributes(string lpFileName);

        /// <summary>
        /// All bits set, produced by an unchecked cast of -1 so that it compares equal to the
        /// native failure value.
        /// </summary>
        private const FileAttributes InvalidFileAttributes = unchecked((FileAttributes)(-1));

        /// <summary>
        /// The constructor only stores its arguments and touches no files. GetRelativePath removes
        /// this exact root text, so note paths given to the service should be built from it.
        /// </summary>
        public VaultService(string vaultRootPath, MarkdownService markdownService)
        {
            RootPath = vaultRootPath;
            _markdownService = markdownService;
        }

        public string RootPath { get; }

        /// <summary>
        /// Creating existing folders does nothing, so this can run on every start. The purge then
        /// clears old trash.
        /// </summary>
        public void EnsureVault()
        {
            Directory.CreateDirectory(RootPath);
            Directory.CreateDirectory(Path.Combine(RootPath, HistoryDirectoryName));
            Directory.CreateDirectory(Path.Combine(RootPath, TrashDirectoryName));
            PurgeExpiredTrashItems();
        }

        /// <summary>
        /// Builds the root level with subfolders first, in path order, then the root notes. One
        /// visited set covers the whole build and is seeded with the root, so a path leading back
        /// to the root is not walked again. Depth starts at 1, the same depth the nested builders
        /// check against the limit.
        /// </summary>
        public ObservableCollection<VaultItem> LoadTree()
        {
            PurgeExpiredTrashItems();
            var tree = new ObservableCollection<VaultItem>();
            var visitedDirectories = CreatePathSet();
            visitedDirectories.Add(NormalizePathKey(RootPath));
            foreach (var directory in GetVisibleDirectories(RootPath))
            {
                tree.Add(BuildDirectory(directory, visitedDirectories, 1));
            }

            var files = SafeGetFiles(RootPath, "*.md")
                .Where(path => !IsWeeklyPlannerNote(path))
                .OrderBy(path => path);
            foreach (var file in files)
            {
                // Topic-content notes sitting in the root are dropped here as well as weekly
                // planner notes.
                if (!IsTreeVisibleNote(file))
                {
                    continue;
                }

                tree.Add(BuildFile(file, visitedDirectories, 1));
            }

            return tree;
        }

        /// <summary>
        /// Reads every note in full. Distinct ignores case and keeps the spelling it met first in
        /// enumeration order, so "#Ders" and "#ders" produce one entry.
        /// </summary>
        public List<string> GetAllTags()
        {
            return EnumerateNotePaths()
                .SelectMany(path => _markdownService.ExtractTags(File.ReadAllText(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(tag => tag)
                .ToList();
        }

        /// <summary>
        /// Each note is added at most once. It must pass the tag filter and the date filter, and
        /// then it matches on an empty keyword, on the title or on the content, tried in that
        /// order. The first match sets MatchType, so a note whose title and body both contain the
        /// keyword is reported only as "title".
        /// </summary>
        public List<SearchResult> Search(string keyword, string tag, DateTime? modifiedAfter)
        {
            keyword = (keyword ?? string.Empty).Trim();
            var results = new List<SearchResult>();
            foreach (var path in EnumerateNotePaths())
            {
                var content = File.ReadAllText(path);
                var title = _markdownService.ExtractTitle(path, content);
                var tags = _markdownService.ExtractTags(content);
                var modifiedAt = File.GetLastWriteTime(path);

                // The tag must equal one extracted tag as a whole string, ignoring case. A partial
                // tag matches nothing.
                if (!string.IsNullOrWhiteSpace(tag) && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only calendar days are compared. With modifiedAfter at 18:00 on some day, a note
                // written at 09:00 that same day is still kept.
                if (modifiedAfter.HasValue && modifiedAt.Date < modifiedAfter.Value.Date)
                {
                    continue;
                }

                // An empty or whitespace keyword returns every note that passed the filters, each
                // with an excerpt from the start of its text.
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    results.Add(new SearchResult
                    {
                        NotePath = path,
                        Title = title,
                        Excerpt = BuildExcerpt(content, string.Empty),
                        MatchType = "vault",
                        ModifiedAt = modifiedAt
                    });
                    continue;
                }

                if (title.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(new SearchResult
                    {
                        NotePath = path,
                        Title = title,
                        Excerpt = BuildExcerpt(content, keyword),
                        MatchType = "title",
                        ModifiedAt = modifiedAt
                    });
                    continue;
                }

                // "content/code" only says that the note has a fenced block somewhere. It does not
                // mean the keyword was found inside that block.
                if (content.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.Add(new SearchResult
                    {
                        NotePath = path,
                        Title = title,
                        Excerpt = BuildExcerpt(content, keyword),
                        MatchType = content.Contains("```") ? "content/code" : "content",
                        ModifiedAt = modifiedAt
                    });
                }
            }

            // Newest first. Notes with the same write time are ordered by title.
            return results
                .OrderByDescending(item => item.ModifiedAt)
                .ThenBy(item => item.Title)
                .ToList();
        }

        /// <summary>
        /// Every subfolder of the trash becomes one entry. ReadTrashEntry returns null only when
        /// the folder is missing by the time it is read, and the filter drops those.
        /// </summary>
        public IReadOnlyList<TrashEntry> GetTrashEntries()
        {
            PurgeExpiredTrashItems();
            var trashRoot = GetTrashRootPath();
            if (!SafeDirectoryExists(trashRoot))
            {
                return Array.Empty<TrashEntry>();
            }

            return SafeGetDirectories(trashRoot)
                .Select(ReadTrashEntry)
                .Where(entry => entry != null)
                .OrderByDescending(entry => entry.DeletedAtUtc)
                .ToList();
        }

        /// <summary>
        /// The id is combined with the trash root as given, so it is the name of the entry's
        /// folder.
        /// </summary>
        public TrashEntry GetTrashEntry(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return null;
            }

            PurgeExpiredTrashItems();
            return ReadTrashEntry(GetTrashEntryDirectory(entryId));
        }

        /// <summary>
        /// Builds a read-only view of a trashed item. FilePath is set to the original relative
        /// path, not to the payload's location, and ModifiedAt is the local deletion time.
        /// </summary>
        public NoteDocument LoadTrashEntry(string entryId)
        {
            var entry = GetTrashEntry(entryId);
            if (entry == null)
            {
                return null;
            }

            var entryDirectory = GetTrashEntryDirectory(entryId);
            var payloadPath = GetTrashPayloadPath(entryDirectory);
            if (string.IsNullOrWhiteSpace(payloadPath))
            {
                return null;
            }

            if (File.Exists(payloadPath))
            {
                var content = File.ReadAllText(payloadPath);
                var title = _markdownService.ExtractTitle(payloadPath, content);
                return new NoteDocument
                {
                    FilePath = entry.OriginalRelativePath,
                    Title = string.IsNullOrWhiteSpace(title) ? entry.DisplayName : title,
                    Content = content,
                    Tags = _markdownService.ExtractTags(content),
                    Links = _markdownService.ExtractLinks(content),
                    Headings = _markdownService.ExtractHeadings(content),
                    ModifiedAt = entry.DeletedAtUtc.ToLocalTime()
                };
            }
            else
            {
                // A trashed folder has no text of its own, so a listing is generated: its name as
                // a heading, its original path, and the names of up to 40 Markdown files found
                // anywhere beneath it, taken in full-path order.
                var builder = new StringBuilder();
                builder.AppendLine("# " + entry.DisplayName);
                builder.AppendLine();
                builder.AppendLine("- " + entry.OriginalRelativePath);
                builder.AppendLine();
                // System folders must be included here. The payload sits inside ".trash", and with
                // the flag off the walk would skip the whole payload.
                foreach (var path in EnumerateMarkdownFiles(payloadPath, true).OrderBy(path => path).Take(40))
                {
                    builder.AppendLine("- " + Path.GetFileNameWithoutExtension(path));
                }

                var content = builder.ToString().TrimEnd();
                return new NoteDocument
                {
                    FilePath = entry.OriginalRelativePath,
                    Title = entry.DisplayName,
                    Content = content,
                    Tags = new List<string>(),
                    Links = new List<string>(),
                    Headings = _markdownService.ExtractHeadings(content),
                    ModifiedAt = entry.DeletedAtUtc.ToLocalTime()
                };
            }
        }

        /// <summary>
        /// Moves the payload back under its original relative path, then the companion and history
        /// folders, and deletes the emptied entry folder last. It returns the restored path, or an
        /// empty string when the entry or its payload is missing.
        /// </summary>
        public string RestoreTrashEntry(string entryId)
        {
            var entry = GetTrashEntry(entryId);
            if (entry == null)
            {
                return string.Empty;
            }

            var entryDirectory = GetTrashEntryDirectory(entryId);
            var payloadPath = GetTrashPayloadPath(entryDirectory);
            if (string.IsNullOrWhiteSpace(payloadPath))
            {
                return string.Empty;
            }

            // ReadTrashEntry already falls back to the payload name when metadata is missing. This
            // second fallback covers a blank path line.
            var originalRelativePath = string.IsNullOrWhiteSpace(entry.OriginalRelativePath)
                ? Path.GetFileName(payloadPath)
                : entry.OriginalRelativePath;
            var targetPath = Path.Combine(RootPath, originalRelativePath);
            var parentDirectory = Path.GetDirectoryName(targetPath) ?? RootPath;
            Directory.CreateDirectory(parentDirectory);

            string restoredPath;
            if (entry.IsDirectory)
            {
                // Restoring never overwrites. If a folder "Notes" exists again, the payload comes
                // back as "Notes 1".
                restoredPath = GetUniquePath(parentDirectory, Path.GetFileName(targetPath), string.Empty, Directory.Exists);
                Directory.Move(payloadPath, restoredPath);
                RestoreDirectoryHistoryFromTrash(entryDirectory, restoredPath);
            }
            else
            {
                // With "A/Plan.md" present, the file returns as "A/Plan 1.md". The companion
                // folder then goes to "A/Plan 1", because it is derived from the restored path and
                // not from the original one.
                restoredPath = GetUniquePath(
                    parentDirectory,
                    Path.GetFileNameWithoutExtension(targetPath),
                    Path.GetExtension(targetPath),
                    File.Exists);
                File.Move(payloadPath, restoredPath);
                RestoreCompanionFolderFromTrash(entryDirectory, restoredPath);
                RestoreHistoryFromTrash(entryDirectory, restoredPath);
            }

            // Runs after everything has been moved out, so it removes only the meta file and the
            // emptied subfolders.
            DeleteDirectoryRecursive(entryDirectory);
            return restoredPath;
        }

        /// <summary>
        /// A missing file gives an empty note stamped with the current time, so a path that has not
        /// been saved yet can still be opened.
        /// </summary>
        public NoteDocument LoadNote(string path)
        {
            var content = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            return new NoteDocument
            {
                FilePath = path,
                Content = content,
                Title = _markdownService.ExtractTitle(path, content),
                Tags = _markdownService.ExtractTags(content),
                Links = _markdownService.ExtractLinks(content),
                Headings = _markdownService.ExtractHeadings(content),
                ModifiedAt = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now
            };
        }

        /// <summary>
        /// The old text is snapshotted only when it differs from the new text, so saving unchanged
        /// content adds no history. SaveHistorySnapshot also skips blank old content. Null content
        /// is written as an empty file.
        /// </summary>
        public void SaveNote(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path))
            {
                var previousContent = File.ReadAllText(path);
                if (!string.Equals(previousContent, content, StringComparison.Ordinal))
                {
                    SaveHistorySnapshot(path, previousContent);
                }
            }

            File.WriteAllText(path, content ?? string.Empty);
        }

        /// <summary>
        /// The file name is sanitized, but the template title uses the raw name. "A/B" gives the
        /// file "AB.md" with the title "# A/B". Without a template the file is created empty. An
        /// existing file is never overwritten, because a numbered name is chosen instead.
        /// </summary>
        public string CreateNote(string parentFolder, string noteName, TemplateDefinition template)
        {
            var safeName = MakeSafeName(noteName);
            var folder = string.IsNullOrWhiteSpace(parentFolder) ? RootPath : parentFolder;
            Directory.CreateDirectory(folder);
            var path = GetUniquePath(folder, safeName, ".md", File.Exists);
            var content = template?.Content ?? string.Empty;
            if (template != null)
            {
                content = ReplaceLeadingTitle(content, noteName);
            }

            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Child notes live in the companion folder beside the parent. For "Topics/Math.md" that
        /// folder is "Topics/Math", and it is created on demand.
        /// </summary>
        public string CreateChildNote(string parentNotePath, string noteName, TemplateDefinition template)
        {
            if (string.IsNullOrWhiteSpace(parentNotePath))
            {
                return string.Empty;
            }

            var childFolder = EnsureChildNoteFolder(parentNotePath);
            return CreateNote(childFolder, noteName, template);
        }

        /// <summary>
        /// Never reuses an existing folder. Asking for "Notes" when it exists creates "Notes 1".
        /// </summary>
        public string CreateFolder(string parentFolder, string folderName)
        {
            var safeName = MakeSafeName(folderName);
            var folder = string.IsNullOrWhiteSpace(parentFolder) ? RootPath : parentFolder;
            var path = GetUniquePath(folder, safeName, string.Empty, Directory.Exists);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Returns the new path, or the source path unchanged when nothing was renamed: an empty or
        /// unusable name, a missing source, or a target equal to the source ignoring case.
        /// </summary>
        public string RenameItem(string sourcePath, string newName)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return sourcePath;
            }

            var parent = Path.GetDirectoryName(sourcePath);
            var safeName = MakeSafeName(newName);
            if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(safeName))
            {
                return sourcePath;
            }

            if (SafeDirectoryExists(sourcePath))
            {
                // Passing sourcePath lets GetUniquePath treat the item's own name as free. A
                // case-only rename such as "note" to "Note" therefore resolves to the source path
                // and is returned without a move.
                var targetPath = GetUniquePath(parent, safeName, string.Empty, Directory.Exists, sourcePath);

                if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return sourcePath;
                }

                Directory.Move(sourcePath, targetPath);
                return targetPath;
            }

            if (File.Exists(sourcePath))
            {
                var extension = Path.GetExtension(sourcePath);
                // The source extension is kept, so a name typed without ".md" still produces
                // "name.md".
                var targetPath = GetUniquePath(parent, safeName, extension, File.Exists, sourcePath);

                if (string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    return sourcePath;
                }

                File.Move(sourcePath, targetPath);
                // The child-note folder, the history and the leading "# " title follow the file
                // rename; a history folder already under the new name is kept as it is. A folder
                // rename changes none of these, nor the mirrored history.
                RenameCompanionFolder(sourcePath, targetPath);
                var oldHistoryDirectory = GetHistoryDirectory(sourcePath);
                var newHistoryDirectory = GetHistoryDirectory(targetPath);
                if (SafeDirectoryExists(oldHistoryDirectory) && !SafeDirectoryExists(newHistoryDirectory))
                {
                    Directory.Move(oldHistoryDirectory, newHistoryDirectory);
                }

                // The heading gets the unsanitized name, the same way CreateNote handles it.
                UpdateNoteTitle(targetPath, newName);
                return targetPath;
            }

            return sourcePath;
        }

        /// <summary>
        /// Keeps the item's name. If the target folder already holds an item of that name, the
        /// method returns without moving and without reporting it. The target folder is created
        /// even in that case.
        /// </summary>
        public void MoveItem(string sourcePath, string targetFolder)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetFolder))
            {
                return;
            }

            Directory.CreateDirectory(targetFolder);

            var targetPath = Path.Combine(targetFolder, Path.GetFileName(sourcePath));
            if (SafeDirectoryExists(sourcePath))
            {
                if (SafeDirectoryExists(targetPath))
                {
                    return;
                }

                Directory.Move(sourcePath, targetPath);
                return;
            }

            if (File.Exists(sourcePath))
            {
                if (File.Exists(targetPath))
                {
                    return;
                }

                File.Move(sourcePath, targetPath);
                // The note's companion folder is carried along so its child notes stay attached to
                // it.
                MoveCompanionFolder(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Deletes permanently, without going through the trash. Deleting a note also deletes its
        /// companion folder and all the child notes in it.
        /// </summary>
        public void DeleteItem(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return;
            }

            if (SafeDirectoryExists(sourcePath))
            {
                DeleteDirectoryRecursive(sourcePath);
                return;
            }

            if (File.Exists(sourcePath))
            {
                DeleteFileIfExists(sourcePath);
                DeleteCompanionFolder(sourcePath);
            }
        }

        /// <summary>
        /// Anything inside ".history" or ".trash", including those roots, is refused, so system
        /// folders never end up inside the trash.
        /// </summary>
        public void MoveItemToTrash(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || IsPathInsideSystemDirectory(sourcePath))
            {
                return;
            }

            var isDirectory = SafeDirectoryExists(sourcePath);
            var isFile = File.Exists(sourcePath);
            if (!isDirectory && !isFile)
            {
                return;
            }

            PurgeExpiredTrashItems();

            var deletedAt = DateTime.UtcNow;
            // The id is 17 digits of UTC time to the millisecond, then "_" and 32 hex digits of a
            // GUID. Names sort by deletion time, and two deletions in the same millisecond still
            // get different folders.
            var entryId = deletedAt.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N");
            var entryDirectory = Path.Combine(GetTrashRootPath(), entryId);
            var payloadDirectory = Path.Combine(entryDirectory, TrashPayloadDirectoryName);
            Directory.CreateDirectory(payloadDirectory);

            var payloadPath = Path.Combine(payloadDirectory, Path.GetFileName(sourcePath));
            // The payload is moved first and the metadata written last. Metadata is taken from
            // sourcePath values computed before the move, so it does not depend on the moved item.
            if (isDirectory)
            {
                Directory.Move(sourcePath, payloadPath);
                MoveDirectoryHistoryToTrash(sourcePath, entryDirectory);
            }
            else
            {
                File.Move(sourcePath, payloadPath);
                MoveCompanionFolderToTrash(sourcePath, entryDirectory);
                MoveHistoryToTrash(sourcePath, entryDirectory);
            }

            WriteTrashMetadata(entryDirectory, new TrashEntry
            {
                EntryId = entryId,
                DisplayName = isDirectory ? Path.GetFileName(sourcePath) : Path.GetFileNameWithoutExtension(sourcePath),
                OriginalRelativePath = GetRelativePath(sourcePath),
                DeletedAtUtc = deletedAt,
                IsDirectory = isDirectory,
                DaysRemaining = TrashRetentionDays
            });
        }

        /// <summary>
        /// Exposes the private planner check to callers outside the class.
        /// </summary>
        public bool IsWeeklyPlannerNotePath(string path)
        {
            return IsWeeklyPlannerNote(path);
        }

        /// <summary>
        /// A name-only test that does not read the disk. Any "Overview" file in any folder counts,
        /// whatever its extension.
        /// </summary>
        public bool IsTopicContentNotePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (string.Equals(Path.GetFileName(path), TopicContentFileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var fileName = Path.GetFileNameWithoutExtension(path);
            return LegacyTopicContentNoteNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks first for the hidden file, then for the legacy names in array order, and creates
        /// the hidden file only when none exists. created is true only in that last case.
        /// </summary>
        public string GetOrCreateTopicContentNote(string topicFolderPath, string initialContent, out bool created)
        {
            created = false;
            if (string.IsNullOrWhiteSpace(topicFolderPath))
            {
                return string.Empty;
            }

            Directory.CreateDirectory(topicFolderPath);
            var hiddenMarkdownPath = Path.Combine(topicFolderPath, TopicContentFileName);
            if (File.Exists(hiddenMarkdownPath))
            {
                return hiddenMarkdownPath;
            }

            foreach (var legacyName in LegacyTopicContentNoteNames)
            {
                var legacyPath = Path.Combine(topicFolderPath, legacyName + ".md");
                if (File.Exists(legacyPath))
                {
                    return legacyPath;
                }
            }

            File.WriteAllText(hiddenMarkdownPath, initialContent ?? string.Empty);
            created = true;
            return hiddenMarkdownPath;
        }

        /// <summary>
        /// Looks for the literal text "[[Name]]", ignoring case, in every other note. Forms such as
        /// "[[Name|label]]" do not count. Every note is read in full on each call.
        /// </summary>
        public List<string> GetBacklinks(string notePath)
        {
            var noteName = Path.GetFileNameWithoutExtension(notePath);
            return EnumerateNotePaths()
                .Where(path => !string.Equals(path, notePath, StringComparison.OrdinalIgnoreCase))
                .Where(path => File.ReadAllText(path).IndexOf("[[" + noteName + "]]", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(path => path)
                .ToList();
        }

        /// <summary>
        /// Versions are ordered by file creation time, newest first, not by their timestamped
        /// names.
        /// </summary>
        public List<NoteVersion> GetVersions(string notePath)
        {
            var directory = GetHistoryDirectory(notePath);
            if (!SafeDirectoryExists(directory))
            {
                return new List<NoteVersion>();
            }

            return SafeGetFiles(directory, "*.md")
                .Select(path => new NoteVersion
                {
                    SnapshotPath = path,
                    CreatedAt = File.GetCreationTime(path)
                })
                .OrderByDescending(item => item.CreatedAt)
                .ToList();
        }

        public string LoadVersionContent(NoteVersion version)
        {
            if (version == null || !File.Exists(version.SnapshotPath))
            {
                return string.Empty;
            }

            return File.ReadAllText(version.SnapshotPath);
        }

        /// <summary>
        /// The current text is snapshotted before the overwrite, so the restore itself can be
        /// undone from history. Blank current text leaves no snapshot.
        /// </summary>
        public void RestoreVersion(string notePath, NoteVersion version)
        {
            if (version == null || !File.Exists(version.SnapshotPath))
            {
                return;
            }

            SaveHistorySnapshot(notePath, File.Exists(notePath) ? File.ReadAllText(notePath) : string.Empty);
            File.Copy(version.SnapshotPath, notePath, true);
        }

        /// <summary>
        /// Builds a new list on each call. CreateNote replaces each template's leading "# " line
        /// with the new note's name. The last template carries the same tag text that
        /// IsWeeklyPlannerNote compares against, so notes created from it can be hidden from the
        /// tree, from search and from tags.
        /// </summary>
        public List<TemplateDefinition> GetTemplates()
        {
            return new List<TemplateDefinition>
            {
                new TemplateDefinition
                {
                    Name = "Ders Notu",
                    Content = "# Yeni Ders Notu\n\n## Konu\n\n## Ana Fikirler\n\n## Açıklama\n\n## Örnekler\n\n## Kendi Notlarım\n\n#ders"
                },
                new TemplateDefinition
                {
                    Name = "Konu Özeti",
                    Content = "# Konu Özeti\n\n## Kısa Özet\n\n## Önemli Noktalar\n\n## Zorlandığım Yerler\n\n## Tekrar Bakılacaklar\n- [ ] Tekrar et\n- [ ] Örnek çöz\n- [ ] Notları güncelle\n\n#ozet"
                },
                new TemplateDefinition
                {
                    Name = "Öğrenme Günlüğü",
                    Content = "# Öğrenme Günlüğü\n\n## Bugün Ne Öğrendim\n\n## En Faydalı Nokta\n\n## Karıştırdığım Kısım\n\n## Yarın Tekrar Edeceklerim\n\n#gunluk"
                },
                new TemplateDefinition
                {
                    Name = "Araştırma Notu",
                    Content = "# Araştırma Notu\n\n## Konu\n\n## Özet\n\n## Örnekler\n\n## Sorular\n\n#arastirma"
                },
                new TemplateDefinition
                {
                    Name = "Haftalık Plan",
                    Content = "# Haftalık Plan\n\n## Pazartesi\n- [ ] \n\n## Salı\n- [ ] \n\n## Çarşamba\n- [ ] \n\n## Perşembe\n- [ ] \n\n## Cuma\n- [ ] \n\n## Cumartesi\n- [ ] \n\n## Pazar\n- [ ] \n\n## Bu Haftanın Öncelikleri\n- [ ] \n- [ ] \n- [ ] \n\n## Notlar\n\n#haftalik-plan"
                }
            };
        }

        /// <summary>
        /// Writes next to the note under the same name with ".html", replacing any earlier export.
        /// </summary>
        public string ExportHtml(string notePath, string html)
        {
            var targetPath = Path.ChangeExtension(notePath, ".html");
            File.WriteAllText(targetPath, html);
            return targetPath;
        }

        /// <summary>
        /// Starts a standalone build with a fresh visited set seeded with the root, as LoadTree
        /// does.
        /// </summary>
        private VaultItem BuildDirectory(string path)
        {
            var visitedDirectories = CreatePathSet();
            visitedDirectories.Add(NormalizePathKey(RootPath));
            return BuildDirectory(path, visitedDirectories, 1);
        }

        /// <summary>
        /// Builds a folder item and its subtree, with subfolders before notes. Folders named like a
        /// sibling note are left out here, because BuildFile shows them under that note.
        /// </summary>
        private VaultItem BuildDirectory(string path, HashSet<string> visitedDirectories, int depth)
        {
            var normalizedPath = NormalizePathKey(path);
            // Adding to the set before descending marks the folder, so a second route to it, for
            // example through a companion folder, yields a childless item. Past the depth limit or
            // on a repeat visit the item keeps zero counts, while BuildFolderSummary still reads
            // the folder.
            var canTraverse = depth <= MaxVaultTraversalDepth && visitedDirectories.Add(normalizedPath);
            var folders = canTraverse
                ? GetVisibleDirectories(path).ToList()
                : new List<string>();
            var notes = canTraverse
                ? SafeGetFiles(path, "*.md")
                    .Where(IsTreeVisibleNote)
                    .OrderBy(file => file)
                    .ToList()
                : new List<string>();

            var directory = new VaultItem
            {
                Name = Path.GetFileName(path),
                FullPath = path,
                RelativePath = GetRelativePath(path),
                IsFolder = true,
                IconGlyph = "\uE8B7",
                IconFontFamily = "Segoe MDL2 Assets",
                IconBackground = "#FFF0D9",
                IconForeground = "#C77B1D",
                IconBorderBrush = "#FFD6A1",
                SecondaryText = BuildFolderSummary(path),
                MetaSummary = folders.Count == 0
                    ? $"{notes.Count} not"
                    : $"{folders.Count} alt konu  •  {notes.Count} not",
                BadgeText = notes.Count.ToString()
            };

            if (!canTraverse)
            {
                return directory;
            }

            foreach (var folder in folders)
            {
                directory.Children.Add(BuildDirectory(folder, visitedDirectories, depth + 1));
            }

            foreach (var file in notes)
            {
                directory.Children.Add(BuildFile(file, visitedDirectories, depth + 1));
            }

            return directory;
        }

        private VaultItem BuildFile(string path)
        {
            return BuildFile(path, CreatePathSet(), 1);
        }

        /// <summary>
        /// Builds a note item whose children are the contents of its companion folder, with folders
        /// first and then notes. The same depth limit and visited set used by BuildDirectory stop
        /// loops.
        /// </summary>
        private VaultItem BuildFile(string path, HashSet<string> visitedDirectories, int depth)
        {
            var content = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            var tags = _markdownService.ExtractTags(content);
            var headings = _markdownService.ExtractHeadings(content);
            var childFolderPath = GetChildNoteFolder(path);
            var childItems = new List<VaultItem>();
            // The companion folder is reached by name and not through EnumerateFileSystemEntries,
            // so reparse points have to be excluded here explicitly.
            if (depth <= MaxVaultTraversalDepth
                && SafeDirectoryExists(childFolderPath)
                && IsTraversableDirectory(childFolderPath)
                && visitedDirectories.Add(NormalizePathKey(childFolderPath)))
            {
                // The child-note folder's own folders are filtered as at any level: a .history
                // folder is kept out, and a child note's companion folder shows under that note.
                childItems.AddRange(GetVisibleDirectories(childFolderPath)
                    .Select(dir => BuildDirectory(dir, visitedDirectories, depth + 1)));
                childItems.AddRange(SafeGetFiles(childFolderPath, "*.md")
                    .Where(IsTreeVisibleNote)
                    .OrderBy(file => file)
                    .Select(file => BuildFile(file, visitedDirectories, depth + 1)));
            }

            var item = new VaultItem
            {
                Name = Path.GetFileNameWithoutExtension(path),
                FullPath = path,
                RelativePath = GetRelativePath(path),
                IsFolder = false,
                IconGlyph = "\uE8A5",
                IconFontFamily = "Segoe MDL2 Assets",
                IconBackground = "#DDF4F2",
                IconForeground = "#157A6E",
                IconBorderBrush = "#BFE7E1",
                SecondaryText = tags.Count == 0 ? File.GetLastWriteTime(path).ToString("dd MMM") : string.Join("  ", tags.Take(2)),
                MetaSummary = BuildNoteSummary(content, path),
                BadgeText = childItems.Count > 0 ? childItems.Count.ToString() : headings.Count.ToString()
            };

            foreach (var childItem in childItems)
            {
                item.Children.Add(childItem);
            }

            return item;
        }

        private string EnsureChildNoteFolder(string notePath)
        {
            var childFolder = GetChildNoteFolder(notePath);
            Directory.CreateDirectory(childFolder);
            return childFolder;
        }

        /// <summary>
        /// Returns false when the file is missing. The name-prefix test runs first, so only notes
        /// without the "Haftalık Plan " prefix are read in full to look for the planner tag.
        /// </summary>
        private bool IsWeeklyPlannerNote(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            if (Path.GetFileNameWithoutExtension(path).StartsWith("Haftalık Plan ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var content = File.ReadAllText(path);
            return _markdownService.ExtractTags(content).Contains("#haftalik-plan", StringComparer.OrdinalIgnoreCase);
        }

        private bool IsTreeVisibleNote(string path)
        {
            return !IsWeeklyPlannerNote(path) && !IsTopicContentNotePath(path);
        }

        /// <summary>
        /// Pure string work with no disk access: "A/Plan.md" maps to "A/Plan".
        /// </summary>
        private string GetChildNoteFolder(string notePath)
        {
            var parent = Path.GetDirectoryName(notePath) ?? RootPath;
            var noteName = Path.GetFileNameWithoutExtension(notePath);
            return Path.Combine(parent, noteName);
        }

        /// <summary>
        /// Nothing happens when there is no old folder, when the two names differ only in case, or
        /// when the new folder already exists. Folders are never merged.
        /// </summary>
        private void RenameCompanionFolder(string oldNotePath, string newNotePath)
        {
            var oldFolder = GetChildNoteFolder(oldNotePath);
            var newFolder = GetChildNoteFolder(newNotePath);
            if (!SafeDirectoryExists(oldFolder) || string.Equals(oldFolder, newFolder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (SafeDirectoryExists(newFolder))
            {
                return;
            }

            Directory.Move(oldFolder, newFolder);
        }

        /// <summary>
        /// Applies the same skip rules as RenameCompanionFolder, here for a note moved to another
        /// folder.
        /// </summary>
        private void MoveCompanionFolder(string oldNotePath, string newNotePath)
        {
            var oldFolder = GetChildNoteFolder(oldNotePath);
            var newFolder = GetChildNoteFolder(newNotePath);
            if (!SafeDirectoryExists(oldFolder) || string.Equals(oldFolder, newFolder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (SafeDirectoryExists(newFolder))
            {
                return;
            }

            Directory.Move(oldFolder, newFolder);
        }

        private void DeleteCompanionFolder(string notePath)
        {
            var folder = GetChildNoteFolder(notePath);
            if (SafeDirectoryExists(folder))
            {
                DeleteDirectoryRecursive(folder);
            }
        }

        /// <summary>
        /// The folder lands at "&lt;entry&gt;/companion/&lt;note name&gt;". On restore, the first
        /// folder found there is taken.
        /// </summary>
        private void MoveCompanionFolderToTrash(string notePath, string trashEntryDirectory)
        {
            var folder = GetChildNoteFolder(notePath);
            if (!SafeDirectoryExists(folder))
            {
                return;
            }

            var targetRoot = Path.Combine(trashEntryDirectory, TrashCompanionDirectoryName);
            Directory.CreateDirectory(targetRoot);
            Directory.Move(folder, Path.Combine(targetRoot, Path.GetFileName(folder)));
        }

        /// <summary>
        /// The snapshot folder lands at "&lt;entry&gt;/history/&lt;note name&gt;".
        /// </summary>
        private void MoveHistoryToTrash(string notePath, string trashEntryDirectory)
        {
            var historyDirectory = GetHistoryDirectory(notePath);
            if (!SafeDirectoryExists(historyDirectory))
            {
                return;
            }

            var targetRoot = Path.Combine(trashEntryDirectory, TrashHistoryDirectoryName);
            Directory.CreateDirectory(targetRoot);
            Directory.Move(historyDirectory, Path.Combine(targetRoot, Path.GetFileName(historyDirectory)));
        }

        /// <summary>
        /// For a folder "A/B", ".history/A/B" holds the snapshots of every note beneath it, so that
        /// whole mirrored tree goes to the trash with it.
        /// </summary>
        private void MoveDirectoryHistoryToTrash(string directoryPath, string trashEntryDirectory)
        {
            var relativeDirectoryPath = GetRelativePath(directoryPath);
            var mirroredHistoryDirectory = Path.Combine(RootPath, HistoryDirectoryName, relativeDirectoryPath);
            if (!SafeDirectoryExists(mirroredHistoryDirectory))
            {
                return;
            }

            var targetRoot = Path.Combine(trashEntryDirectory, TrashHistoryDirectoryName);
            Directory.CreateDirectory(targetRoot);
            Directory.Move(mirroredHistoryDirectory, Path.Combine(targetRoot, Path.GetFileName(mirroredHistoryDirectory)));
        }

        /// <summary>
        /// The target comes from the restored note path. If a companion folder already exists
        /// there, RestoreDirectoryTree merges the two instead of replacing it.
        /// </summary>
        private void RestoreCompanionFolderFromTrash(string trashEntryDirectory, string notePath)
        {
            var trashedCompanionRoot = Path.Combine(trashEntryDirectory, TrashCompanionDirectoryName);
            if (!SafeDirectoryExists(trashedCompanionRoot))
            {
                return;
            }

            var sourceFolder = SafeGetDirectories(trashedCompanionRoot).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(sourceFolder))
            {
                return;
            }

            RestoreDirectoryTree(sourceFolder, GetChildNoteFolder(notePath));
        }

        private void RestoreHistoryFromTrash(string trashEntryDirectory, string notePath)
        {
            var trashedHistoryRoot = Path.Combine(trashEntryDirectory, TrashHistoryDirectoryName);
            if (!SafeDirectoryExists(trashedHistoryRoot))
            {
                return;
            }

            var sourceFolder = SafeGetDirectories(trashedHistoryRoot).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(sourceFolder))
            {
                return;
            }

            RestoreDirectoryTree(sourceFolder, GetHistoryDirectory(notePath));
        }

        /// <summary>
        /// The mirror is rebuilt at the restored folder's relative path, which includes any number
        /// suffix GetUniquePath added.
        /// </summary>
        private void RestoreDirectoryHistoryFromTrash(string trashEntryDirectory, string restoredDirectoryPath)
        {
            var trashedHistoryRoot = Path.Combine(trashEntryDirectory, TrashHistoryDirectoryName);
            if (!SafeDirectoryExists(trashedHistoryRoot))
            {
                return;
            }

            var sourceFolder = SafeGetDirectories(trashedHistoryRoot).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(sourceFolder))
            {
                return;
            }

            var targetFolder = Path.Combine(RootPath, HistoryDirectoryName, GetRelativePath(restoredDirectoryPath));
            RestoreDirectoryTree(sourceFolder, targetFolder);
        }

        /// <summary>
        /// An entry is deleted once its deletion time is at or before the point fifteen days back
        /// from now. The metadata time is used, or the folder's creation time when the metadata
        /// gives none.
        /// </summary>
        private void PurgeExpiredTrashItems()
        {
            var trashRoot = GetTrashRootPath();
            if (!SafeDirectoryExists(trashRoot))
            {
                return;
            }

            var cutoff = DateTime.UtcNow.AddDays(-TrashRetentionDays);
            foreach (var entryDirectory in SafeGetDirectories(trashRoot))
            {
                var entry = ReadTrashEntry(entryDirectory);
                var deletedAtUtc = entry?.DeletedAtUtc ?? Directory.GetCreationTimeUtc(entryDirectory);
                if (deletedAtUtc <= cutoff)
                {
                    DeleteDirectoryRecursive(entryDirectory);
                }
            }
        }

        /// <summary>
        /// Metadata lines, in order: display name, original relative path, round-trip UTC time, and
        /// directory flag. A missing or unreadable line falls back to the payload's name or to the
        /// folder's creation time. IsDirectory is true only when line four parses as true.
        /// </summary>
        private TrashEntry ReadTrashEntry(string entryDirectory)
        {
            if (string.IsNullOrWhiteSpace(entryDirectory) || !SafeDirectoryExists(entryDirectory))
            {
                return null;
            }

            var metadataPath = Path.Combine(entryDirectory, TrashMetadataFileName);
            var metadataLines = File.Exists(metadataPath) ? File.ReadAllLines(metadataPath) : Array.Empty<string>();
            var payloadDirectory = Path.Combine(entryDirectory, TrashPayloadDirectoryName);
            var payloadName = SafeDirectoryExists(payloadDirectory)
                ? Directory.GetFileSystemEntries(payloadDirectory).Select(Path.GetFileName).FirstOrDefault() ?? Path.GetFileName(entryDirectory)
                : Path.GetFileName(entryDirectory);

            var entry = new TrashEntry
            {
                EntryId = Path.GetFileName(entryDirectory),
                DisplayName = metadataLines.Length > 0 && !string.IsNullOrWhiteSpace(metadataLines[0])
                    ? metadataLines[0]
                    : payloadName,
                OriginalRelativePath = metadataLines.Length > 1 ? metadataLines[1] : payloadName,
                DeletedAtUtc = metadataLines.Length > 2 && DateTime.TryParse(metadataLines[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedTime)
                    ? parsedTime
                    : Directory.GetCreationTimeUtc(entryDirectory),
                IsDirectory = metadataLines.Length > 3 && bool.TryParse(metadataLines[3], out var parsedIsDirectory) && parsedIsDirectory
            };

            // DaysRemaining is computed on each read, not stored. Deleted 2.5 days ago gives
            // ceil(12.5) = 13. Deleted 15.2 days ago gives ceil(-0.2) = 0, and larger negatives
            // are clamped to 0.
            var daysRemaining = (int)Math.Ceiling(TrashRetentionDays - (DateTime.UtcNow - entry.DeletedAtUtc).TotalDays);
            entry.DaysRemaining = Math.Max(0, daysRemaining);
            return entry;
        }

        /// <summary>
        /// Line order must match ReadTrashEntry. DaysRemaining is not written, because it is
        /// derived on read.
        /// </summary>
        private void WriteTrashMetadata(string entryDirectory, TrashEntry entry)
        {
            var metadataPath = Path.Combine(entryDirectory, TrashMetadataFileName);
            var lines = new[]
            {
                entry?.DisplayName ?? string.Empty,
                entry?.OriginalRelativePath ?? string.Empty,
                (entry?.DeletedAtUtc ?? DateTime.UtcNow).ToString("o"),
                (entry?.IsDirectory ?? false).ToString()
            };
            File.WriteAllLines(metadataPath, lines);
        }

        private void RestoreDirectoryTree(string sourceDirectory, string targetDirectory)
        {
            RestoreDirectoryTree(sourceDirectory, targetDirectory, CreatePathSet(), 0);
        }

        /// <summary>
        /// When the target is missing, the source is moved over in one step. Otherwise the two are
        /// merged: files move in under unique names, so "x.md" beside an existing "x.md" becomes "x
        /// 1.md", subfolders recurse, and the emptied source is removed.
        /// </summary>
        private void RestoreDirectoryTree(string sourceDirectory, string targetDirectory, HashSet<string> visitedDirectories, int depth)
        {
            if (!SafeDirectoryExists(sourceDirectory))
            {
                return;
            }

            if (depth > MaxVaultTraversalDepth || !visitedDirectories.Add(NormalizePathKey(sourceDirectory)))
            {
                return;
            }

            if (!SafeDirectoryExists(targetDirectory))
            {
                // The parent is created first because Directory.Move needs the destination's
                // parent to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(targetDirectory) ?? RootPath);
                Directory.Move(sourceDirectory, targetDirectory);
                return;
            }

            Directory.CreateDirectory(targetDirectory);
            foreach (var file in SafeGetFiles(sourceDirectory, "*"))
            {
                var targetFile = GetUniquePath(
                    targetDirectory,
                    Path.GetFileNameWithoutExtension(file),
                    Path.GetExtension(file),
                    File.Exists);
                File.Move(file, targetFile);
            }

            foreach (var directory in SafeGetDirectories(sourceDirectory))
            {
                var childTarget = Path.Combine(targetDirectory, Path.GetFileName(directory));
                RestoreDirectoryTree(directory, childTarget, visitedDirectories, depth + 1);
            }

            // Removes the source along with anything left in it, such as folders skipped by the
            // depth or visited checks.
            DeleteDirectoryRecursive(sourceDirectory);
        }

        private void DeleteDirectoryRecursive(string directoryPath)
        {
            DeleteDirectoryRecursive(directoryPath, CreatePathSet(), 0);
        }

        /// <summary>
        /// Deletes by hand: files first, then subfolders, then the folder itself with a
        /// non-recursive delete. SafeGetDirectories does not list reparse-point subfolders, so the
        /// walk never descends into a link's target.
        /// </summary>
        private void DeleteDirectoryRecursive(string directoryPath, HashSet<string> visitedDirectories, int depth)
        {
            if (!SafeDirectoryExists(directoryPath))
            {
                return;
            }

            if (depth > MaxVaultTraversalDepth || !visitedDirectories.Add(NormalizePathKey(directoryPath)))
            {
                return;
            }

            foreach (var file in SafeGetFiles(directoryPath, "*"))
            {
                DeleteFileIfExists(file);
            }

            foreach (var subDirectory in SafeGetDirectories(directoryPath))
            {
                DeleteDirectoryRecursive(subDirectory, visitedDirectories, depth + 1);
            }

            var directoryInfo = new DirectoryInfo(directoryPath);
            // Resetting the attributes clears read-only and hidden flags that would otherwise make
            // Delete fail.
            directoryInfo.Attributes = FileAttributes.Directory;
            directoryInfo.Delete(false);
        }

        private void DeleteFileIfExists(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);
            // Normal clears the read-only flag, so read-only notes can be deleted too.
            fileInfo.Attributes = FileAttributes.Normal;
            fileInfo.Delete();
        }

        /// <summary>
        /// Counts only the visible notes directly in the folder and shows the latest write time
        /// among them. Three notes give "3 not  •  dd MMM".
        /// </summary>
        private string BuildFolderSummary(string path)
        {
            var notes = SafeGetFiles(path, "*.md")
                .Where(IsTreeVisibleNote)
                .ToList();
            var noteCount = notes.Count;
            var latest = notes
                .Select(File.GetLastWriteTime)
                .OrderByDescending(item => item)
                .FirstOrDefault();

            if (latest == default(DateTime))
            {
                return noteCount == 0 ? "Bos konu" : $"{noteCount} not";
            }

            return $"{noteCount} not  •  {latest:dd MMM}";
        }

        /// <summary>
        /// Splitting on null separators splits on whitespace, so "# Title\n\nHello world" counts 4
        /// words, "#" included. An empty note is still shown as 1 word.
        /// </summary>
        private string BuildNoteSummary(string content, string path)
        {
            var wordCount = string.IsNullOrWhiteSpace(content)
                ? 0
                : content.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            var headingCount = _markdownService.ExtractHeadings(content).Count;
            var modifiedAt = File.GetLastWriteTime(path);
            return $"{Math.Max(1, wordCount)} kelime  •  {headingCount} baslik  •  {modifiedAt:dd MMM}";
        }

        /// <summary>
        /// Covers every Markdown file under the root except those in ".history" or ".trash" and
        /// weekly planner notes. Topic-content notes are included. The sequence is lazy, so each
        /// consumer walks the disk again.
        /// </summary>
        private IEnumerable<string> EnumerateNotePaths()
        {
            if (!SafeDirectoryExists(RootPath))
            {
                return Enumerable.Empty<string>();
            }

            return EnumerateMarkdownFiles(RootPath, false)
                .Where(path => !IsWeeklyPlannerNote(path));
        }

        /// <summary>
        /// Drops ".history" and ".trash", compared with exact case, and any folder named like a
        /// sibling note, such as "Math" beside "Math.md". That folder is the note's companion,
        /// shown under the note.
        /// </summary>
        private IEnumerable<string> GetVisibleDirectories(string parentPath)
        {
            if (!SafeDirectoryExists(parentPath))
            {
                return Enumerable.Empty<string>();
            }

            var noteNames = new HashSet<string>(
                SafeGetFiles(parentPath, "*.md").Select(file => Path.GetFileNameWithoutExtension(file)),
                StringComparer.OrdinalIgnoreCase);

            return SafeGetDirectories(parentPath)
                .Where(path => Path.GetFileName(path) != HistoryDirectoryName)
                .Where(path => Path.GetFileName(path) != TrashDirectoryName)
                .Where(path => !noteNames.Contains(Path.GetFileName(path)))
                .OrderBy(path => path)
                .ToList();
        }

        /// <summary>
        /// A depth-first walk with an explicit stack. A folder's files come before its subfolders.
        /// Subfolders are pushed in descending order so they pop in ascending order. Files are read
        /// only as the caller iterates.
        /// </summary>
        private IEnumerable<string> EnumerateMarkdownFiles(string rootPath, bool includeSystemDirectories)
        {
            if (!SafeDirectoryExists(rootPath))
            {
                yield break;
            }

            var visitedDirectories = CreatePathSet();
            var pendingDirectories = new Stack<Tuple<string, int>>();
            pendingDirectories.Push(Tuple.Create(rootPath, 0));
            while (pendingDirectories.Count > 0)
            {
                var currentState = pendingDirectories.Pop();
                var currentDirectory = currentState.Item1;
                var depth = currentState.Item2;
                if (depth > MaxVaultTraversalDepth
                    || (!includeSystemDirectories && IsPathInsideSystemDirectory(currentDirectory))
                    || !visitedDirectories.Add(NormalizePathKey(currentDirectory)))
                {
                    continue;
                }

                foreach (var file in SafeGetFiles(currentDirectory, "*.md"))
                {
                    yield return file;
                }

                foreach (var directory in SafeGetDirectories(currentDirectory).OrderByDescending(path => path))
                {
                    if (includeSystemDirectories || !IsPathInsideSystemDirectory(directory))
                    {
                        pendingDirectories.Push(Tuple.Create(directory, depth + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive, matching the Windows path rules that the native calls use.
        /// </summary>
        private static HashSet<string> CreatePathSet()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns "A\B\" and "a\b" into the same set key: the full path without trailing separators.
        /// If GetFullPath throws, the trimmed raw text is used instead.
        /// </summary>
        private static string NormalizePathKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// The pattern is matched natively by FindFirstFile. Only non-directory entries are
        /// returned. Enumeration errors give an empty list.
        /// </summary>
        private static List<string> SafeGetFiles(string directoryPath, string searchPattern = "*")
        {
            try
            {
                return EnumerateFileSystemEntries(directoryPath, searchPattern ?? "*", false);
            }
            catch (Exception exception) when (IsFileSystemEnumerationException(exception))
            {
                return new List<string>();
            }
        }

        private static List<string> SafeGetDirectories(string directoryPath)
        {
            try
            {
                return EnumerateFileSystemEntries(directoryPath, "*", true);
            }
            catch (Exception exception) when (IsFileSystemEnumerationException(exception))
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Results come in the order the file system returns them, so callers sort when order
        /// matters. "." and ".." are skipped. Directories that are reparse points are dropped,
        /// while file entries are kept whatever their attributes.
        /// </summary>
        private static List<string> EnumerateFileSystemEntries(string directoryPath, string searchPattern, bool directoriesOnly)
        {
            var results = new List<string>();
            if (!SafeDirectoryExists(directoryPath))
            {
                return results;
            }

            WIN32_FIND_DATA findData;
            var searchHandle = FindFirstFile(Path.Combine(directoryPath, string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern), out findData);
            if (searchHandle == InvalidFindHandle)
            {
                return results;
            }

            try
            {
                // A do-while, because FindFirstFile has already filled in the first entry.
                do
                {
                    var entryName = findData.cFileName;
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

                    if (isDirectory && (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        continue;
                    }

                    results.Add(Path.Combine(directoryPath, entryName));
                }
                while (FindNextFile(searchHandle, out findData));
            }
            finally
            {
                // Runs on every exit, including exceptions thrown inside the loop, so the handle
                // is released.
                FindClose(searchHandle);
            }

            return results;
        }

        /// <summary>
        /// False for missing paths and for reparse points. It decides whether a companion folder is
        /// walked.
        /// </summary>
        private static bool IsTraversableDirectory(string directoryPath)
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
            catch (Exception exception) when (IsFileSystemEnumerationException(exception))
            {
                return false;
            }
        }

        /// <summary>
        /// One native attribute call. Unlike IsTraversableDirectory, it also returns true for a
        /// directory that is a reparse point.
        /// </summary>
        private static bool SafeDirectoryExists(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return false;
            }

            var attributes = GetFileAttributes(directoryPath);
            return attributes != InvalidFileAttributes && (attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        /// <summary>
        /// The exception types that SafeGetFiles, SafeGetDirectories and IsTraversableDirectory
        /// turn into an empty or negative result. Any other exception still propagates.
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
        /// Blank content is not snapshotted. The file is named after the local time to the second,
        /// such as "yyyyMMdd_HHmmss.md", inside the note's mirrored history folder.
        /// </summary>
        private void SaveHistorySnapshot(string notePath, string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            var historyDirectory = GetHistoryDirectory(notePath);
            Directory.CreateDirectory(historyDirectory);
            var fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".md";
            File.WriteAllText(Path.Combine(historyDirectory, fileName), content);
        }

        /// <summary>
        /// "A/B/Note.md" maps to "&lt;root&gt;/.history/A/B/Note". A note in the root maps to
        /// "&lt;root&gt;/.history/Note".
        /// </summary>
        private string GetHistoryDirectory(string notePath)
        {
            var relative = GetRelativePath(notePath);
            var relativeDirectory = Path.GetDirectoryName(relative) ?? string.Empty;
            var noteName = Path.GetFileNameWithoutExtension(relative);
            return Path.Combine(RootPath, HistoryDirectoryName, Path.Combine(relativeDirectory, noteName));
        }

        /// <summary>
        /// Removes the root text and the leading separator: "Vault\A\N.md" under the root "Vault"
        /// gives "A\N.md".
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            return fullPath.Replace(RootPath, string.Empty).TrimStart(Path.DirectorySeparatorChar);
        }

        private string GetTrashRootPath()
        {
            return Path.Combine(RootPath, TrashDirectoryName);
        }

        /// <summary>
        /// A null id resolves to the trash root itself. GetTrashEntry rejects blank ids before this
        /// is called.
        /// </summary>
        private string GetTrashEntryDirectory(string entryId)
        {
            return Path.Combine(GetTrashRootPath(), entryId ?? string.Empty);
        }

        /// <summary>
        /// The payload is the first entry in the payload folder, whether file or folder. An empty
        /// string means the folder is missing or empty.
        /// </summary>
        private string GetTrashPayloadPath(string entryDirectory)
        {
            var payloadDirectory = Path.Combine(entryDirectory ?? string.Empty, TrashPayloadDirectoryName);
            if (!SafeDirectoryExists(payloadDirectory))
            {
                return string.Empty;
            }

            return Directory.GetFileSystemEntries(payloadDirectory).FirstOrDefault() ?? string.Empty;
        }

        private bool IsPathInsideSystemDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var normalizedPath = NormalizePathKey(path);
            var historyRoot = NormalizePathKey(Path.Combine(RootPath, HistoryDirectoryName));
            var trashRoot = NormalizePathKey(Path.Combine(RootPath, TrashDirectoryName));
            // The separator is appended before StartsWith, so a sibling such as ".historyX" is not
            // taken to be inside ".history".
            return string.Equals(normalizedPath, historyRoot, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.StartsWith(historyRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedPath, trashRoot, StringComparison.OrdinalIgnoreCase)
                || normalizedPath.StartsWith(trashRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Line breaks become spaces. Without a keyword, or when the keyword appears only in the
        /// title, the first 120 characters are returned and "..." is added only when text was cut.
        /// </summary>
        private string BuildExcerpt(string content, string keyword)
        {
            var cleaned = (content ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return cleaned.Length <= 120 ? cleaned : cleaned.Substring(0, 120) + "...";
            }

            var index = cleaned.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return cleaned.Length <= 120 ? cleaned : cleaned.Substring(0, 120) + "...";
            }

            // The window starts 40 characters before the match. A match at index 100 in a
            // 300-character text gives characters 60 to 179. "..." is always added in this case.
            var start = Math.Max(0, index - 40);
            var length = Math.Min(cleaned.Length - start, 120);
            return cleaned.Substring(start, length) + "...";
        }

        /// <summary>
        /// Removes characters that are invalid in file names and trims the rest, so "a:b?" gives
        /// "ab". A null or empty result falls back to the default name "Yeni Not".
        /// </summary>
        private string MakeSafeName(string input)
        {
            var invalidCharacters = Path.GetInvalidFileNameChars();
            var sanitized = new string((input ?? "Yeni Not")
                .Where(character => !invalidCharacters.Contains(character))
                .ToArray())
                .Trim();

            return string.IsNullOrWhiteSpace(sanitized) ? "Yeni Not" : sanitized;
        }

        /// <summary>
        /// Tries "base.ext", then "base 1.ext", "base 2.ext" and so on. With "Plan.md" and "Plan
        /// 1.md" present it returns "Plan 2.md". The exists predicate decides whether files or
        /// folders count. currentPath counts as free, so a rename onto itself stops at once.
        /// </summary>
        private string GetUniquePath(
            string directory,
            string baseName,
            string extension,
            Func<string, bool> exists,
            string currentPath = null)
        {
            var path = Path.Combine(directory, baseName + extension);
            var index = 1;
            while (exists(path) && !string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(directory, string.Format("{0} {1}{2}", baseName, index, extension));
                index++;
            }

            return path;
        }

        /// <summary>
        /// Rewrites the file on every call, even when the heading already matches.
        /// </summary>
        private void UpdateNoteTitle(string notePath, string newTitle)
        {
            if (!File.Exists(notePath))
            {
                return;
            }

            var content = File.ReadAllText(notePath);
            File.WriteAllText(notePath, ReplaceLeadingTitle(content, newTitle));
        }

        /// <summary>
        /// Only the first non-blank line is checked. If it starts with "# ", it is replaced and the
        /// lines are rejoined with "\n", which turns CRLF into LF. Otherwise, for example when it
        /// starts with "## ", the title is prepended followed by a blank line: "Intro\ntext"
        /// becomes "# T\n\nIntro\ntext". Empty content gives "# T".
        /// </summary>
        private string ReplaceLeadingTitle(string content, string title)
        {
            var lines = (content ?? string.Empty)
                .Replace("\r\n", "\n")
                .Split('\n')
                .ToList();

            for (var i = 0; i < lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }

                if (lines[i].StartsWith("# "))
                {
                    lines[i] = "# " + title;
                    return string.Join("\n", lines);
                }

                break;
            }

            // Leading line breaks are stripped so the prepended title is followed by exactly one
            // blank line. This branch keeps the content's original line endings.
            var suffix = string.IsNullOrWhiteSpace(content) ? string.Empty : "\n\n";
            return "# " + title + suffix + (content ?? string.Empty).TrimStart('\r', '\n');
        }
    }
}
