using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Markdig;
using NotDefteri.Models;

namespace NotDefteri.Services
{
    public class MarkdownService
    {
        // A tag is a "#" at the start of a word followed by letters, digits, "-" or "_", so a
        // "# Heading" (hash then space) or "##" is never taken as a tag.
        private static readonly Regex TagRegex = new Regex(@"(?<!\S)#[\p{L}\p{N}_-]+", RegexOptions.Compiled);
        private static readonly Regex LinkRegex = new Regex(@"\[\[([^\[\]]+)\]\]", RegexOptions.Compiled);
        private static readonly Regex HeadingRegex = new Regex(@"^(#{1,6})\s+(.+?)\s*#*\s*$", RegexOptions.Compiled);
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

        public string ExtractTitle(string path, string content)
        {
            var titleLine = SplitLines(content).FirstOrDefault(line => line.StartsWith("# "));
            return titleLine != null && !string.IsNullOrWhiteSpace(titleLine.Substring(2))
                ? titleLine.Substring(2).Trim()
                : Path.GetFileNameWithoutExtension(path);
        }

        public List<string> ExtractTags(string content)
        {
            return TagRegex.Matches(content ?? string.Empty)
                .Select(match => match.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public List<string> ExtractLinks(string content)
        {
            return LinkRegex.Matches(content ?? string.Empty)
                .Select(match => match.Groups[1].Value.Trim())
                .Where(link => link.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// LineNumber is the 0-based line index, the same index FormattedNoteEditor.ScrollToLine
        /// takes, since the editor holds one paragraph per line.
        /// </summary>
        public List<NoteHeading> ExtractHeadings(string content)
        {
            var headings = new List<NoteHeading>();
            var lines = SplitLines(content);
            for (var index = 0; index < lines.Length; index++)
            {
                var match = HeadingRegex.Match(lines[index]);
                if (match.Success)
                {
                    headings.Add(new NoteHeading
                    {
                        Text = match.Groups[2].Value,
                        Level = match.Groups[1].Length,
                        LineNumber = index
                    });
                }
            }

            return headings;
        }

        /// <summary>
        /// A whole HTML page for the preview and the export. The editor's &lt;b&gt; &lt;i&gt;
        /// &lt;u&gt; tags pass through as raw HTML, and [[Name]] links point at the exported
        /// Name.html beside the note.
        /// </summary>
        public string ToHtml(string title, string content)
        {
            var markdown = LinkRegex.Replace(content ?? string.Empty, match =>
            {
                var name = match.Groups[1].Value.Trim();
                return $"<a href=\"{WebUtility.HtmlEncode(Uri.EscapeDataString(name))}.html\">{WebUtility.HtmlEncode(name)}</a>";
            });
            var body = Markdown.ToHtml(markdown, Pipeline);
            return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n"
                + "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\n"
                + "<title>" + WebUtility.HtmlEncode(title ?? string.Empty) + "</title>\n"
                + "<style>body{font-family:'Segoe UI',sans-serif;line-height:1.6;margin:24px;} pre,code{background:#f4f1ea;}</style>\n"
                + "</head>\n<body>\n" + body + "</body>\n</html>\n";
        }

        private static string[] SplitLines(string content)
        {
            return (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
