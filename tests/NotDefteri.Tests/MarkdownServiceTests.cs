/*
 * Tests how MarkdownService reads titles, tags, wiki links and headings from note text, and what
 * it puts into the HTML page.
 */
using NotDefteri.Services;
using Xunit;

namespace NotDefteri.Tests
{
    public class MarkdownServiceTests
    {
        private readonly MarkdownService _markdown = new MarkdownService();

        /// <summary>
        /// The first case uses CRLF endings and a trailing space, which line splitting and Trim
        /// remove. In the second, neither "## Alt" nor "#etiket" starts with "# ", so the file name
        /// without ".md" is used.
        /// </summary>
        [Theory]
        [InlineData("giriş\r\n# Başlık \r\n# İkinci", "Başlık")]
        [InlineData("## Alt\n#etiket", "dosya")]
        public void ExtractTitle_FirstHashLineElseFileName(string content, string expected)
        {
            Assert.Equal(expected, _markdown.ExtractTitle("/notlar/dosya.md", content));
        }

        [Fact]
        public void ExtractTags_KeepsHash_SkipsHeadings()
        {
            // "C#x", "(#x)" and "##y" are skipped because each hash follows a non-space character
            // or is followed by another hash. "#DERS" duplicates "#ders" ignoring case, so the
            // first spelling is kept.
            var tags = _markdown.ExtractTags("# Başlık\n## Alt\n#ders ve #ödev-1, C#x #DERS\n(#x) ##y");

            Assert.Equal(new[] { "#ders", "#ödev-1" }, tags);
        }

        [Fact]
        public void ExtractLinks_TrimsAndDeduplicates()
        {
            // "[[ ]]" trims to empty and is dropped, "[tek]" has single brackets, and "[[fizik]]"
            // repeats "Fizik" ignoring case.
            Assert.Equal(new[] { "Fizik", "Kimya Notu" }, _markdown.ExtractLinks("[[Fizik]] [[ Kimya Notu ]] [[fizik]] [[ ]] [tek]"));
        }

        [Fact]
        public void ExtractHeadings_LevelAndZeroBasedLine()
        {
            // "#etiket" has no space after its hash, so it is not a heading. The closing hashes of
            // "### Üç ###" are stripped, and the CRLF pair counts as one line break, giving index
            // 3.
            var headings = _markdown.ExtractHeadings("# Bir\r\nmetin\n#etiket\n### Üç ###");

            Assert.Equal(new[] { ("Bir", 1, 0), ("Üç", 3, 3) }, headings.ConvertAll(h => (h.Text, h.Level, h.LineNumber)));
        }

        [Fact]
        public void ToHtml_PassesEditorTags_RendersMarkdown_LinksWikiNames()
        {
            var html = _markdown.ToHtml("A & B", "<b>kalın</b> <u>alt</u> **güçlü** [[Fizik Notu]]");

            Assert.Contains("<title>A &amp; B</title>", html);
            Assert.Contains("<b>kalın</b> <u>alt</u> <strong>güçlü</strong>", html);
            // The space in the link target is escaped as %20, while the link text stays readable.
            Assert.Contains("<a href=\"Fizik%20Notu.html\">Fizik Notu</a>", html);
        }
    }
}
