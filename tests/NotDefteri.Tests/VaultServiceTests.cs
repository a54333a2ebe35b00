/*
 * Runs VaultService against a fresh vault folder under the temp directory. The tests cover note
 * creation and name clashes, hidden topic notes, child notes kept in a folder named after their
 * parent note, version history on save, rename and move, the trash with its 15-day limit, search,
 * tags, backlinks, the tree view and HTML export. Each test builds files either with Write or
 * through the service, then checks paths and contents on disk. Dispose deletes the whole folder.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NotDefteri.Models;
using NotDefteri.Services;
using Xunit;

namespace NotDefteri.Tests
{
    public sealed class VaultServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "notdefteri-vault-" + Guid.NewGuid().ToString("N"));
        private readonly VaultService _vault;

        public VaultServiceTests()
        {
            _vault = new VaultService(_root, new MarkdownService());
            _vault.EnsureVault();
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Writes straight to disk, bypassing VaultService, so no history snapshot is taken.
        /// Returns the full path.
        /// </summary>
        private string Write(string relativePath, string content)
        {
            var path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Joins the given parts under the vault root; for example, P("Tarih", ".topic.md") gives
        /// root/Tarih/.topic.md.
        /// </summary>
        private string P(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

        /// <summary>
        /// Renders the tree as names, giving a note with children as "Name(child,child)"
        /// recursively, e.g. "Ders(Fizik),Ana(Alt(Torun))".
        /// </summary>
        private static string Shape(System.Collections.Generic.IEnumerable<VaultItem> items) =>
            string.Join(",", items.Select(i => i.Children.Count == 0 ? i.Name : i.Name + "(" + Shape(i.Children) + ")"));

        /// <summary>
        /// The two saves leave "v2" on disk and one version holding "v1". The child "Alt" goes into
        /// folder A beside A.md.
        /// </summary>
        private string NoteWithChildAndHistory()
        {
            var note = P("A.md");
            _vault.SaveNote(note, "v1");
            _vault.SaveNote(note, "v2");
            _vault.CreateChildNote(note, "Alt", null);
            return note;
        }

        [Fact]
        public void CreateNote_TitlesTemplateWithNoteName_AndNumbersAClash()
        {
            // The template's "# Ders Notu" heading is replaced by the note name, and a template
            // with no heading gets one added followed by a blank line. The second "Fizik" takes
            // the free name "Fizik 1".
            var note = _vault.CreateNote(_root, "Fizik", new TemplateDefinition { Content = "# Ders Notu\n\nbody" });
            var clash = _vault.CreateNote(_root, "Fizik", null);
            var untitled = _vault.CreateNote(_root, "Kimya", new TemplateDefinition { Content = "body" });

            Assert.Equal(P("Fizik.md"), note);
            Assert.Equal("# Fizik\n\nbody", File.ReadAllText(note));
            Assert.Equal(P("Fizik 1.md"), clash);
            Assert.Equal("# Kimya\n\nbody", File.ReadAllText(untitled));
        }

        [Fact]
        public void GetOrCreateTopicContentNote_CreatesHiddenNoteOnce()
        {
            var path = _vault.GetOrCreateTopicContentNote(P("Tarih"), "# Tarih", out var created);
            // The second call returns the same path without writing its different content.
            var again = _vault.GetOrCreateTopicContentNote(P("Tarih"), "other", out var createdAgain);

            Assert.Equal(P("Tarih", ".topic.md"), path);
            Assert.True(created);
            Assert.Equal(path, again);
            Assert.False(createdAgain);
            Assert.Equal("# Tarih", File.ReadAllText(path));
        }

        [Fact]
        public void GetOrCreateTopicContentNote_ReusesLegacyGenelNot()
        {
            // An existing "Genel Not.md" is returned in place of a new .topic.md, and created
            // stays false.
            var legacy = Write("Tarih/Genel Not.md", "eski");

            var path = _vault.GetOrCreateTopicContentNote(P("Tarih"), "yeni", out var created);

            Assert.Equal(legacy, path);
            Assert.False(created);
            Assert.False(File.Exists(P("Tarih", ".topic.md")));
        }

        [Fact]
        public void CreateChildNote_PutsNoteInFolderNamedAfterParent()
        {
            var parent = _vault.CreateNote(_root, "Ana", null);

            var child = _vault.CreateChildNote(parent, "Alt", null);

            Assert.Equal(P("Ana", "Alt.md"), child);
            Assert.True(File.Exists(child));
        }

        [Fact]
        public void SaveNote_KeepsSnapshotOfChangedText_AndRestoreVersionBringsItBack()
        {
            // Only the save that changes the text keeps a snapshot. The first save has no earlier
            // text and the third repeats "v2", so the history holds just "v1".
            var note = P("N.md");
            _vault.SaveNote(note, "v1");
            _vault.SaveNote(note, "v2");
            _vault.SaveNote(note, "v2");
            var version = Assert.Single(_vault.GetVersions(note));
            Assert.Equal("v1", _vault.LoadVersionContent(version));

            // Sleeps until about 20 ms past the next whole second (at .300 it waits 720 ms), so
            // the restore happens in a later clock second than the saves.
            Thread.Sleep(1020 - DateTime.Now.Millisecond);
            _vault.RestoreVersion(note, version);

            Assert.Equal("v1", File.ReadAllText(note));
            // Restoring keeps the replaced "v2" as a new version, and the list comes back newest
            // first.
            Assert.Equal(new[] { "v2", "v1" }, _vault.GetVersions(note).Select(_vault.LoadVersionContent));
        }

        [Fact]
        public void RenameItem_NoteTakesCompanionFolderHistoryAndTitleAlong()
        {
            var note = Write("A.md", "# A\n\ntext");
            _vault.SaveNote(note, "# A\n\nedited");
            _vault.CreateChildNote(note, "Alt", null);

            // The rename changes the file, the "# A" heading, the history and the companion folder
            // together.
            var renamed = _vault.RenameItem(note, "B");

            Assert.Equal(P("B.md"), renamed);
            Assert.Equal("# B\n\nedited", File.ReadAllText(renamed));
            // The one version is the text that Write put there, since the first SaveNote
            // snapshotted it before overwriting.
            Assert.Equal("# A\n\ntext", _vault.LoadVersionContent(Assert.Single(_vault.GetVersions(renamed))));
            Assert.True(File.Exists(P("B", "Alt.md")));
            Assert.False(Directory.Exists(P("A")));
        }

        [Fact]
        public void MoveItem_NoteTakesCompanionFolderAlong()
        {
            var note = Write("A.md", "x");
            _vault.CreateChildNote(note, "Alt", null);

            // The companion folder A travels with A.md into Ders.
            _vault.MoveItem(note, P("Ders"));

            Assert.True(File.Exists(P("Ders", "A.md")));
            Assert.True(File.Exists(P("Ders", "A", "Alt.md")));
            Assert.False(File.Exists(note));
            Assert.False(Directory.Exists(P("A")));
        }

        [Fact]
        public void MoveItemToTrash_AndRestore_NoteWithChildNotesAndHistory()
        {
            var note = NoteWithChildAndHistory();

            _vault.MoveItemToTrash(note);

            Assert.False(File.Exists(note));
            Assert.False(Directory.Exists(P("A")));
            // The history is no longer found at the old path while the note is in the trash.
            Assert.Empty(_vault.GetVersions(note));
            var entry = Assert.Single(_vault.GetTrashEntries());
            // Right after deletion the entry shows the display name, the path relative to the
            // root, a file flag and the full 15 days left.
            Assert.Equal(("A", "A.md", false, 15), (entry.DisplayName, entry.OriginalRelativePath, entry.IsDirectory, entry.DaysRemaining));

            Assert.Equal(note, _vault.RestoreTrashEntry(entry.EntryId));

            Assert.Equal("v2", File.ReadAllText(note));
            Assert.True(File.Exists(P("A", "Alt.md")));
            Assert.Equal("v1", _vault.LoadVersionContent(Assert.Single(_vault.GetVersions(note))));
            Assert.Empty(_vault.GetTrashEntries());
        }

        [Fact]
        public void RestoreTrashEntry_NameTaken_RestoresUnderNumberedName()
        {
            var note = NoteWithChildAndHistory();
            _vault.MoveItemToTrash(note);
            // A new file takes the old name, so the restore chooses "A 1" and renames the
            // companion folder and history to match.
            File.WriteAllText(note, "new");

            var restored = _vault.RestoreTrashEntry(_vault.GetTrashEntries()[0].EntryId);

            Assert.Equal(P("A 1.md"), restored);
            Assert.Equal("new", File.ReadAllText(note));
            Assert.True(File.Exists(P("A 1", "Alt.md")));
            Assert.Single(_vault.GetVersions(restored));
        }

        [Fact]
        public void MoveItemToTrash_AndRestore_FolderWithHistory()
        {
            // The note inside the folder is saved twice, so it has one version that must survive
            // the trip through the trash.
            var folder = _vault.CreateFolder(_root, "Ders");
            var note = Path.Combine(folder, "Fizik.md");
            _vault.SaveNote(note, "v1");
            _vault.SaveNote(note, "v2");

            _vault.MoveItemToTrash(folder);

            Assert.False(Directory.Exists(folder));
            Assert.Empty(_vault.GetVersions(note));
            var entry = Assert.Single(_vault.GetTrashEntries());
            Assert.True(entry.IsDirectory);

            Assert.Equal(folder, _vault.RestoreTrashEntry(entry.EntryId));

            Assert.Equal("v2", File.ReadAllText(note));
            Assert.Single(_vault.GetVersions(note));
        }

        [Fact]
        public void LoadTree_PurgesTrashEntriesOlderThan15Days()
        {
            _vault.MoveItemToTrash(Write("Old.md", "x"));
            _vault.MoveItemToTrash(Write("Recent.md", "y"));
            var entries = _vault.GetTrashEntries();
            // Rewrites an entry's entry.meta as the four lines this test expects: display name,
            // original relative path, deletion time in UTC round-trip format, and the directory
            // flag.
            void Age(string name, double days) => File.WriteAllLines(
                P(".trash", entries.Single(e => e.DisplayName == name).EntryId, "entry.meta"),
                new[] { name, name + ".md", DateTime.UtcNow.AddDays(-days).ToString("o"), "False" });
            // 15.01 days is just past the limit; 14 days leaves 1 day remaining.
            Age("Old", 15.01);
            Age("Recent", 14);

            // The purge happens as a side effect of loading the tree.
            _vault.LoadTree();

            Assert.False(Directory.Exists(P(".trash", entries.Single(e => e.DisplayName == "Old").EntryId)));
            var left = Assert.Single(_vault.GetTrashEntries());
            Assert.Equal(("Recent", 1), (left.DisplayName, left.DaysRemaining));
        }

        [Fact]
        public void Search_Keyword_TitleMatchBeforeContentMatch()
        {
            Write("a.md", "# Kedi bakımı\n\nkedi");
            Write("b.md", "# Hayvanlar\n\nBir kedi gördüm");
            Write("c.md", "# Kod\n\n```\nkedi()\n```");
            Write("d.md", "# Köpek");

            // Surrounding spaces and a capital K still match. a.md matches in its title, b.md in
            // its text and c.md only inside a code fence, while d.md does not match. Sorting by
            // file name keeps the check independent of result order.
            var results = _vault.Search(" Kedi ", null, null);

            Assert.Equal(
                new[] { ("a.md", "title"), ("b.md", "content"), ("c.md", "content/code") },
                results.Select(r => (Path.GetFileName(r.NotePath), r.MatchType)).OrderBy(r => r.Item1, StringComparer.Ordinal));
        }

        [Fact]
        public void Search_ByTag_IgnoresCase()
        {
            Write("a.md", "fizik #ders");
            Write("k/b.md", "#DERS kimya");
            Write("c.md", "#dersler");

            // An empty keyword with the tag "#ders" matches "#DERS" in any folder but not
            // "#dersler".
            var results = _vault.Search("", "#ders", null);

            Assert.Equal(new[] { P("a.md"), P("k", "b.md") }, results.Select(r => r.NotePath).OrderBy(p => p, StringComparer.Ordinal));
            Assert.All(results, r => Assert.Equal("vault", r.MatchType));
        }

        [Fact]
        public void Search_ByDate_KeepsWholeChosenDay()
        {
            // One file is stamped late on the previous evening and the other on the morning of the
            // chosen day.
            File.SetLastWriteTime(Write("old.md", "x"), new DateTime(2024, 6, 9, 23, 0, 0));
            File.SetLastWriteTime(Write("day.md", "y"), new DateTime(2024, 6, 10, 8, 0, 0));

            // The search time is evening, yet the morning file matches, because only the calendar
            // day counts.
            var results = _vault.Search(null, null, new DateTime(2024, 6, 10, 20, 0, 0));

            Assert.Equal(P("day.md"), Assert.Single(results).NotePath);
        }

        [Fact]
        public void GetAllTags_SkipsHistoryAndWeeklyPlans()
        {
            // The first save's "#eski" survives only in history, and the weekly-plan file's tag is
            // skipped too. The rest come back deduplicated and sorted.
            _vault.SaveNote(P("a.md"), "#eski");
            _vault.SaveNote(P("a.md"), "#b #a");
            Write("k/b.md", "# Başlık\n#c #a");
            Write("Haftalık Plan 1.md", "#gizli");

            Assert.Equal(new[] { "#a", "#b", "#c" }, _vault.GetAllTags());
        }

        [Fact]
        public void GetBacklinks_FindsExactWikiLinksInOtherNotes()
        {
            // The target's link to itself does not count, "[[hedef]]" matches ignoring case, and
            // "[[Hedef Not]]" and "[Hedef]" do not match.
            var target = Write("Hedef.md", "[[Hedef]]");
            var linking = Write("k/a.md", "bkz [[hedef]]");
            Write("b.md", "[[Hedef Not]] [Hedef]");

            Assert.Equal(new[] { linking }, _vault.GetBacklinks(target));
        }

        [Fact]
        public void LoadTree_HidesPlansTopicNotesSystemAndCompanionFolders()
        {
            // The tree must hide the history, the trash, weekly plans (both by file name and by
            // the "#haftalik-plan" tag), .topic.md and the older "Genel Not.md" file. Companion
            // folders appear only as children of their note.
            var parent = _vault.CreateNote(_root, "Ana", null);
            _vault.SaveNote(parent, "v1");
            _vault.SaveNote(parent, "v2");
            _vault.CreateChildNote(_vault.CreateChildNote(parent, "Alt", null), "Torun", null);
            _vault.MoveItemToTrash(Write("Silinen.md", "x"));
            Write("Haftalık Plan 2024-06-10.md", "plan");
            Write("Ders/Fizik.md", "x");
            Write("Ders/plan.md", "#haftalik-plan");
            _vault.GetOrCreateTopicContentNote(P("Ders"), "# Ders", out _);
            Write("Ders/Genel Not.md", "eski");

            Assert.Equal("Ders(Fizik),Ana(Alt(Torun))", Shape(_vault.LoadTree()));
        }

        [Fact]
        public void ExportHtml_WritesHtmlBesideNote()
        {
            var note = Write("k/N.md", "x");

            // The given HTML is written unchanged to a file with the note's name and a .html
            // extension in the same folder, and that path is returned.
            var html = _vault.ExportHtml(note, "<p>x</p>");

            Assert.Equal(P("k", "N.html"), html);
            Assert.Equal("<p>x</p>", File.ReadAllText(html));
        }
    }
}
