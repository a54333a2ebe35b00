/*
 * Makes a WPF RichTextBox work as a line-based note editor whose content round-trips through a
 * small inline markup of b, i and u tags. LoadMarkup first rewrites strong, em and star emphasis
 * into those tags. ParseMarkupLine then splits each line into styled segments, and
 * BuildParagraphFromMarkup turns them into one paragraph of runs. MarkupText walks the paragraphs
 * back, turning run and span formatting into tag transitions and escaping text that would
 * otherwise parse as markup. Text, SelectionStart, SelectionLength and CaretIndex give a
 * TextBox-like character model in which each visible break counts as Environment.NewLine, and
 * GetTextPointerAtCharacterOffset maps offsets back to pointers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NotDefteri.Controls
{
    public class FormattedNoteEditor : RichTextBox
    {
        /// <summary>
        /// Tags are matched without regard to case on load, but they are always written in this
        /// lowercase form.
        /// </summary>
        private const string BoldOpenTag = "<b>";
        private const string BoldCloseTag = "</b>";
        private const string ItalicOpenTag = "<i>";
        private const string ItalicCloseTag = "</i>";
        private const string UnderlineOpenTag = "<u>";
        private const string UnderlineCloseTag = "</u>";
        /// <summary>
        /// Matches double-star emphasis on one line with no star inside, so "**a**" captures "a".
        /// "**a*b**" is not matched, because the inner star breaks the character class.
        /// </summary>
        private static readonly Regex LegacyBoldRegex = new Regex(@"\*\*([^\r\n*]+)\*\*", RegexOptions.Compiled);
        /// <summary>
        /// Matches single-star emphasis; the lookarounds reject a star that touches another star.
        /// Raw "**a**" therefore gives no match here, and an inner star pair is never taken as
        /// italic.
        /// </summary>
        private static readonly Regex LegacyItalicRegex = new Regex(@"(?<!\*)\*([^\r\n*]+)\*(?!\*)", RegexOptions.Compiled);

        /// <summary>
        /// Defaults to Left. The change callback pushes the new value onto existing top-level
        /// paragraphs, and CreateParagraph reads it for paragraphs built later.
        /// </summary>
        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register(
                nameof(TextAlignment),
                typeof(TextAlignment),
                typeof(FormattedNoteEditor),
                new PropertyMetadata(TextAlignment.Left, OnTextAlignmentChanged));

        /// <summary>
        /// A stretch of text with a flat set of styles. ParseMarkupLine produces it when loading,
        /// and EnumerateStyledSegments produces it when saving.
        /// </summary>
        private sealed class StyledSegment
        {
            public string Text { get; set; } = string.Empty;
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsUnderline { get; set; }
        }

        /// <summary>
        /// A value type, so ResolveInlineStyleState changes a copy of the inherited state and a
        /// child span's flags never leak back to its parent. Equals compares all three flags, which
        /// lets AppendStyleTransition skip segments whose style is unchanged.
        /// </summary>
        private struct InlineStyleState : IEquatable<InlineStyleState>
        {
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsUnderline { get; set; }

            public bool Equals(InlineStyleState other)
            {
                return IsBold == other.IsBold &&
                       IsItalic == other.IsItalic &&
                       IsUnderline == other.IsUnderline;
            }
        }

        /// <summary>
        /// Replaces the default document with one that has no page padding. It also hooks
        /// SizeChanged so the page width tracks the control; the first layout call returns early
        /// while ActualWidth is still zero.
        /// </summary>
        public FormattedNoteEditor()
        {
            Document = CreateDocument();
            AcceptsTab = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            SizeChanged += (_, __) => UpdateDocumentLayout();
            UpdateDocumentDefaults();
            UpdateDocumentLayout();
        }

        public TextAlignment TextAlignment
        {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        /// <summary>
        /// Setting replaces the whole document with unstyled paragraphs, one per line, so existing
        /// formatting is dropped and the caret moves to the start; null counts as empty.
        /// </summary>
        public string Text
        {
            get => GetPlainText();
            set => LoadPlainText(value ?? string.Empty);
        }

        /// <summary>
        /// Rebuilt from the document on every read.
        /// </summary>
        public string MarkupText => SerializeDocument();

        /// <summary>
        /// The plain-text length from the document start to the selection start, so breaks count as
        /// Environment.NewLine just as in Text. Setting it keeps the current length.
        /// </summary>
        public int SelectionStart
        {
            get => GetCharacterOffset(Document.ContentStart, Selection.Start);
            set => Select(value, SelectionLength);
        }

        /// <summary>
        /// Setting it keeps the current start; the end is clamped to ContentEnd by the pointer
        /// lookup.
        /// </summary>
        public int SelectionLength
        {
            get => GetCharacterOffset(Selection.Start, Selection.End);
            set => Select(SelectionStart, value);
        }

        /// <summary>
        /// Setting it maps the offset through GetTextPointerAtCharacterOffset, so an offset past
        /// the end puts the caret at ContentEnd.
        /// </summary>
        public int CaretIndex
        {
            get => GetCharacterOffset(Document.ContentStart, CaretPosition);
            set => CaretPosition = GetTextPointerAtCharacterOffset(value);
        }

        /// <summary>
        /// Reading trims the trailing break only when the selection reaches the document end.
        /// Writing replaces the selection with unstyled text.
        /// </summary>
        public string SelectedText
        {
            get => GetRangePlainText(Selection.Start, Selection.End);
            set => Selection.Text = value ?? string.Empty;
        }

        /// <summary>
        /// Markup lines do not share tag state: each line is parsed from an unstyled start, and
        /// SerializeParagraph closes every tag at the end of its line. Legacy forms are normalized
        /// on the whole string before splitting, but the star patterns exclude line breaks, so star
        /// emphasis never spans lines.
        /// </summary>
        public void LoadMarkup(string markup)
        {
            Document = CreateDocument();

            // CRLF is replaced before lone CR, so "a\r\nb" gives two lines and not three. A
            // trailing newline yields an empty last line and so an empty last paragraph.
            var lines = NormalizeLegacyInlineMarkup(markup ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');

            foreach (var line in lines)
            {
                Document.Blocks.Add(BuildParagraphFromMarkup(line));
            }

            EnsureDocumentHasContent();
            // Defaults and layout are applied again because the new FlowDocument carries none of
            // the control's font, alignment or width.
            UpdateDocumentDefaults();
            UpdateDocumentLayout();
            CaretPosition = Document.ContentStart;
        }

        /// <summary>
        /// A negative start or length is clamped to zero. The end pointer is found on its own, so
        /// an end beyond the text falls at ContentEnd and the selection stops there.
        /// </summary>
        public void Select(int start, int length)
        {
            var safeStart = Math.Max(0, start);
            var safeLength = Math.Max(0, length);
            var textPointerStart = GetTextPointerAtCharacterOffset(safeStart);
            var textPointerEnd = GetTextPointerAtCharacterOffset(safeStart + safeLength);
            Selection.Select(textPointerStart, textPointerEnd);
        }

        public int GetCharacterIndexFromLineIndex(int lineIndex)
        {
            var safeLineIndex = Math.Max(0, lineIndex);
            var textContent = Text ?? string.Empty;

            if (safeLineIndex == 0 || textContent.Length == 0)
            {
                return 0;
            }

            var currentLine = 0;
            // The bound stops one short of the end so that i + 1 is always a valid index.
            for (var i = 0; i < textContent.Length - 1; i++)
            {
                if (textContent[i] == '\r' && textContent[i + 1] == '\n')
                {
                    currentLine++;
                    if (currentLine == safeLineIndex)
                    {
                        return i + 2;
                    }

                    // Skips the LF of the pair so it is not looked at again as a possible CR.
                    i++;
                }
            }

            return textContent.Length;
        }

        /// <summary>
        /// Brings the whole paragraph holding that offset into view. If the pointer has no
        /// paragraph, nothing happens.
        /// </summary>
        public void ScrollToLine(int lineIndex)
        {
            var characterIndex = GetCharacterIndexFromLineIndex(lineIndex);
            var pointer = GetTextPointerAtCharacterOffset(characterIndex);
            pointer?.Paragraph?.BringIntoView();
        }

        /// <summary>
        /// Only font family, size and foreground are mirrored onto the document here; alignment has
        /// its own property callback. The null check covers calls that arrive while no document is
        /// set.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (Document == null)
            {
                return;
            }

            if (ReferenceEquals(e.Property, FontFamilyProperty) ||
                ReferenceEquals(e.Property, FontSizeProperty) ||
                ReferenceEquals(e.Property, ForegroundProperty))
            {
                UpdateDocumentDefaults();
            }
        }

        private static FlowDocument CreateDocument()
        {
            return new FlowDocument
            {
                PagePadding = new Thickness(0),
                ColumnGap = 0
            };
        }

        /// <summary>
        /// Each line becomes one unstyled Run without any markup parsing, so tags typed in the text
        /// stay literal.
        /// </summary>
        private void LoadPlainText(string text)
        {
            Document = CreateDocument();

            var lines = (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');

            foreach (var line in lines)
            {
                var paragraph = CreateParagraph();
                paragraph.Inlines.Add(new Run(line));
                Document.Blocks.Add(paragraph);
            }

            EnsureDocumentHasContent();
            UpdateDocumentDefaults();
            UpdateDocumentLayout();
            CaretPosition = Document.ContentStart;
        }

        /// <summary>
        /// Makes sure at least one paragraph exists for the caret to sit in.
        /// </summary>
        private void EnsureDocumentHasContent()
        {
            if (Document.Blocks.Count == 0)
            {
                Document.Blocks.Add(CreateParagraph());
            }
        }

        /// <summary>
        /// A line with no text, whether empty or only tags such as "&lt;b&gt;&lt;/b&gt;", still
        /// gets an empty Run. Entities are decoded only here, after tag parsing, so a decoded
        /// "&lt;" is never read as a tag.
        /// </summary>
        private Paragraph BuildParagraphFromMarkup(string markupLine)
        {
            var paragraph = CreateParagraph();
            var segments = ParseMarkupLine(markupLine ?? string.Empty);

            if (segments.Count == 0)
            {
                paragraph.Inlines.Add(new Run(string.Empty));
                return paragraph;
            }

            foreach (var segment in segments)
            {
                if (segment.Text.Length == 0)
                {
                    continue;
                }

                var run = new Run(DecodeMarkupText(segment.Text));

                if (segment.IsBold)
                {
                    run.FontWeight = FontWeights.Bold;
                }

                if (segment.IsItalic)
                {
                    run.FontStyle = FontStyles.Italic;
                }

                if (segment.IsUnderline)
                {
                    run.TextDecorations = TextDecorations.Underline;
                }

                paragraph.Inlines.Add(run);
            }

            return paragraph;
        }

        /// <summary>
        /// A zero margin keeps lines directly under each other, with no gap between paragraphs.
        /// </summary>
        private Paragraph CreateParagraph()
        {
            return new Paragraph
            {
                Margin = new Thickness(0),
                TextAlignment = TextAlignment
            };
        }

        /// <summary>
        /// The control's font, size and foreground go onto the document, where runs inherit them.
        /// The implicit Paragraph style with zero margin also covers paragraphs the document gains
        /// later without CreateParagraph.
        /// </summary>
        private void UpdateDocumentDefaults()
        {
            Document.PagePadding = new Thickness(0);
            Document.ColumnGap = 0;
            Document.TextAlignment = TextAlignment;
            Document.FontFamily = FontFamily;
            Document.FontSize = FontSize;
            Document.Foreground = Foreground;
            Document.Resources[typeof(Paragraph)] = new Style(typeof(Paragraph))
            {
                Setters =
                {
                    new Setter(Paragraph.MarginProperty, new Thickness(0))
                }
            };
            ApplyTextAlignmentToParagraphs(TextAlignment);
        }

        private static void OnTextAlignmentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is FormattedNoteEditor editor)
            {
                editor.ApplyTextAlignmentToParagraphs((TextAlignment)e.NewValue);
            }
        }

        /// <summary>
        /// Only top-level blocks are visited, so paragraphs inside lists, tables or sections keep
        /// their own alignment.
        /// </summary>
        private void ApplyTextAlignmentToParagraphs(TextAlignment alignment)
        {
            foreach (var block in Document.Blocks)
            {
                if (block is Paragraph paragraph)
                {
                    paragraph.TextAlignment = alignment;
                }
            }
        }

        /// <summary>
        /// Sets column and page width to the client width, so the single column fills the editor
        /// and text wraps at its edge. For example, ActualWidth 400 with 8 padding on each side
        /// gives 384. A zero or negative width, before layout, keeps the earlier values.
        /// </summary>
        private void UpdateDocumentLayout()
        {
            if (Document == null)
            {
                return;
            }

            var width = ActualWidth - Padding.Left - Padding.Right;
            if (width <= 0)
            {
                return;
            }

            Document.PagePadding = new Thickness(0);
            Document.ColumnGap = 0;
            Document.ColumnWidth = width;
            Document.PageWidth = width;
        }

        private string GetPlainText()
        {
            return GetRangePlainText(Document.ContentStart, Document.ContentEnd);
        }

        /// <summary>
        /// When the range reaches ContentEnd, one trailing Environment.NewLine is removed, so a
        /// one-paragraph document "abc" reads as "abc". A range that ends inside the document keeps
        /// every break it crosses.
        /// </summary>
        private string GetRangePlainText(TextPointer start, TextPointer end)
        {
            var plainText = new TextRange(start, end).Text ?? string.Empty;
            return TrimTrailingDocumentBreak(plainText, end != null && end.CompareTo(Document.ContentEnd) == 0);
        }

        /// <summary>
        /// Lines are joined with Environment.NewLine so that LoadMarkup rebuilds one paragraph per
        /// line. Non-paragraph blocks are flattened to their paragraphs, so list or table structure
        /// is not kept.
        /// </summary>
        private string SerializeDocument()
        {
            var builder = new StringBuilder();
            var isFirstBlock = true;

            foreach (var block in Document.Blocks)
            {
                if (!isFirstBlock)
                {
                    builder.Append(Environment.NewLine);
                }

                isFirstBlock = false;

                if (block is Paragraph paragraph)
                {
                    builder.Append(SerializeParagraph(paragraph));
                }
                else
                {
                    // A pasted list, table or section keeps its text: each paragraph inside it
                    // becomes a line of its own.
                    builder.Append(string.Join(Environment.NewLine, EnumerateParagraphs(block).Select(SerializeParagraph)));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Walks the logical tree depth-first and stops at each paragraph without looking inside
        /// it; an element with no paragraph below it yields nothing.
        /// </summary>
        private static IEnumerable<Paragraph> EnumerateParagraphs(DependencyObject element)
        {
            if (element is Paragraph paragraph)
            {
                yield return paragraph;
                yield break;
            }

            foreach (var child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject childElement)
                {
                    foreach (var innerParagraph in EnumerateParagraphs(childElement))
                    {
                        yield return innerParagraph;
                    }
                }
            }
        }

        /// <summary>
        /// Emits only the tags needed to move from the previous segment's styles to the next, then
        /// closes whatever is still open. Bold "ab", then bold-italic "c", then plain "d" gives
        /// "&lt;b&gt;ab&lt;i&gt;c&lt;/i&gt;&lt;/b&gt;d".
        /// </summary>
        private string SerializeParagraph(Paragraph paragraph)
        {
            var builder = new StringBuilder();
            var activeState = new InlineStyleState();
            var segments = EnumerateStyledSegments(
                paragraph.Inlines,
                new InlineStyleState());

            foreach (var segment in segments)
            {
                var nextState = new InlineStyleState
                {
                    IsBold = segment.IsBold,
                    IsItalic = segment.IsItalic,
                    IsUnderline = segment.IsUnderline
                };

                AppendStyleTransition(builder, activeState, nextState);
                builder.Append(EscapeMarkupText(segment.Text));
                activeState = nextState;
            }

            AppendStyleTransition(builder, activeState, new InlineStyleState());
            // Typed stars that LoadMarkup would read as legacy bold or italic are written as
            // "&#42;"; the tags themselves hold no stars.
            var line = builder.ToString();
            // When either pattern matches, every star on the line is escaped, not only the matched
            // pair. DecodeMarkupText turns "&#42;" back into a star on load.
            return LegacyBoldRegex.IsMatch(line) || LegacyItalicRegex.IsMatch(line) ? line.Replace("*", "&#42;") : line;
        }

        /// <summary>
        /// Typed text that reads as a tag is kept as text: the tag's "&lt;" is written as "&amp;lt;",
        /// and an "&amp;" that would start one of the entities LoadMarkup reads back as "&amp;amp;".
        /// </summary>
        private static string EscapeMarkupText(string text)
        {
            // Ampersands are escaped first so the "&lt;" added on the next line is not escaped
            // again. Typed "&lt;" becomes "&amp;lt;", and typed "&#42;" becomes "&amp;#42;"; both
            // decode back to what was typed.
            var escaped = Regex.Replace(text, "&(?=lt;|#42;|amp;)", "&amp;");
            // Only a "<" that starts a recognized tag is escaped, including strong and em, which
            // the legacy normalization would turn into tags. Any other "<" is left as typed.
            return Regex.Replace(escaped, "<(?=/?(b|i|u|strong|em)>)", "&lt;", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Works in a single pass, so "&amp;amp;lt;" becomes "&amp;lt;" and not "&lt;". Entities
        /// other than these three are left untouched.
        /// </summary>
        private static string DecodeMarkupText(string text)
        {
            return Regex.Replace(text, "&(lt|#42|amp);", match => match.Groups[1].Value == "lt" ? "<" : match.Groups[1].Value == "amp" ? "&" : "*");
        }

        /// <summary>
        /// Flattens nested spans depth-first, with each child starting from its parent's resolved
        /// state. A LineBreak becomes an Environment.NewLine segment, which reloads as a new
        /// paragraph. Inlines that are not a Run, LineBreak or Span, such as an InlineUIContainer,
        /// add nothing.
        /// </summary>
        private static IEnumerable<StyledSegment> EnumerateStyledSegments(
            InlineCollection inlines,
            InlineStyleState inheritedState)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    var effectiveState = ResolveInlineStyleState(run, inheritedState);
                    yield return new StyledSegment
                    {
                        Text = run.Text ?? string.Empty,
                        IsBold = effectiveState.IsBold,
                        IsItalic = effectiveState.IsItalic,
                        IsUnderline = effectiveState.IsUnderline
                    };
                    continue;
                }

                if (inline is LineBreak)
                {
                    yield return new StyledSegment
                    {
                        Text = Environment.NewLine,
                        IsBold = inheritedState.IsBold,
                        IsItalic = inheritedState.IsItalic,
                        IsUnderline = inheritedState.IsUnderline
                    };
                    continue;
                }

                if (inline is Span span)
                {
                    var effectiveState = ResolveInlineStyleState(span, inheritedState);
                    foreach (var segment in EnumerateStyledSegments(span.Inlines, effectiveState))
                    {
                        yield return segment;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the inherited state and sets the flag for a Bold, Italic or Underline
        /// element. Values set directly on the element then override those flags, so a run with a
        /// local SemiBold weight is saved as not bold. Styles and resources are not consulted.
        /// </summary>
        private static InlineStyleState ResolveInlineStyleState(Inline inline, InlineStyleState inheritedState)
        {
            var effectiveState = inheritedState;

            if (inline is Bold)
            {
                effectiveState.IsBold = true;
            }

            if (inline is Italic)
            {
                effectiveState.IsItalic = true;
            }

            if (inline is Underline)
            {
                effectiveState.IsUnderline = true;
            }

            var localFontWeight = inline.ReadLocalValue(TextElement.FontWeightProperty);
            if (!ReferenceEquals(localFontWeight, DependencyProperty.UnsetValue))
            {
                effectiveState.IsBold = (FontWeight)localFontWeight == FontWeights.Bold;
            }

            var localFontStyle = inline.ReadLocalValue(TextElement.FontStyleProperty);
            if (!ReferenceEquals(localFontStyle, DependencyProperty.UnsetValue))
            {
                effectiveState.IsItalic = (FontStyle)localFontStyle == FontStyles.Italic;
            }

            var localTextDecorations = inline.ReadLocalValue(Inline.TextDecorationsProperty);
            if (!ReferenceEquals(localTextDecorations, DependencyProperty.UnsetValue))
            {
                var textDecorations = localTextDecorations as TextDecorationCollection;
                // An empty decoration collection counts as no underline; any non-empty collection
                // counts as underline.
                effectiveState.IsUnderline = textDecorations != null && textDecorations.Count > 0;
            }

            return effectiveState;
        }

        /// <summary>
        /// Closes tags in u, i, b order and opens them in b, i, u order. Dropping bold while italic
        /// stays on writes only "&lt;/b&gt;", leaving "&lt;i&gt;" open. ParseMarkupLine treats each
        /// tag as an independent switch, so such output still reloads with the same styles.
        /// </summary>
        private static void AppendStyleTransition(
            StringBuilder builder,
            InlineStyleState currentState,
            InlineStyleState nextState)
        {
            if (currentState.Equals(nextState))
            {
                return;
            }

            if (currentState.IsUnderline && !nextState.IsUnderline)
            {
                builder.Append(UnderlineCloseTag);
            }

            if (currentState.IsItalic && !nextState.IsItalic)
            {
                builder.Append(ItalicCloseTag);
            }

            if (currentState.IsBold && !nextState.IsBold)
            {
                builder.Append(BoldCloseTag);
            }

            if (!currentState.IsBold && nextState.IsBold)
            {
                builder.Append(BoldOpenTag);
            }

            if (!currentState.IsItalic && nextState.IsItalic)
            {
                builder.Append(ItalicOpenTag);
            }

            if (!currentState.IsUnderline && nextState.IsUnderline)
            {
                builder.Append(UnderlineOpenTag);
            }
        }

        /// <summary>
        /// Scans left to right with three flags. Each recognized tag first flushes the pending text
        /// with the flags in effect before it, then sets or clears its own flag. Tags are switches,
        /// not a stack: "a&lt;b&gt;b&lt;/b&gt;" gives plain "a" and bold "b", a close with no open
        /// changes nothing, and an unclosed tag styles the rest of the line.
        /// </summary>
        private static List<StyledSegment> ParseMarkupLine(string line)
        {
            var segments = new List<StyledSegment>();
            var buffer = new StringBuilder();
            var isBold = false;
            var isItalic = false;
            var isUnderline = false;

            // Because an empty buffer is skipped, adjacent tags never produce empty segments.
            void FlushBuffer()
            {
                if (buffer.Length == 0)
                {
                    return;
                }

                segments.Add(new StyledSegment
                {
                    Text = buffer.ToString(),
                    IsBold = isBold,
                    IsItalic = isItalic,
                    IsUnderline = isUnderline
                });
                buffer.Clear();
            }

            for (var index = 0; index < line.Length; index++)
            {
                if (MatchesTag(line, index, BoldOpenTag))
                {
                    FlushBuffer();
                    isBold = true;
                    // Moves to the tag's last character; the loop's own increment steps past it.
                    index += BoldOpenTag.Length - 1;
                    continue;
                }

                if (MatchesTag(line, index, BoldCloseTag))
                {
                    FlushBuffer();
                    isBold = false;
                    index += BoldCloseTag.Length - 1;
                    continue;
                }

                if (MatchesTag(line, index, ItalicOpenTag))
                {
                    FlushBuffer();
                    isItalic = true;
                    index += ItalicOpenTag.Length - 1;
                    continue;
                }

                if (MatchesTag(line, index, ItalicCloseTag))
                {
                    FlushBuffer();
                    isItalic = false;
                    index += ItalicCloseTag.Length - 1;
                    continue;
                }

                if (MatchesTag(line, index, UnderlineOpenTag))
                {
                    FlushBuffer();
                    isUnderline = true;
                    index += UnderlineOpenTag.Length - 1;
                    continue;
                }

                if (MatchesTag(line, index, UnderlineCloseTag))
                {
                    FlushBuffer();
                    isUnderline = false;
                    index += UnderlineCloseTag.Length - 1;
                    continue;
                }

                buffer.Append(line[index]);
            }

            FlushBuffer();
            return segments;
        }

        /// <summary>
        /// The bounds check comes first so that a tag near the end of the line is never compared
        /// past the text. The ordinal, case-ignoring compare lets "&lt;B&gt;" match.
        /// </summary>
        private static bool MatchesTag(string text, int startIndex, string tag)
        {
            return startIndex + tag.Length <= text.Length &&
                   string.Compare(
                       text,
                       startIndex,
                       tag,
                       0,
                       tag.Length,
                       StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Maps strong and em to b and i, then star emphasis to tags, with bold stars handled
        /// first. "**a** and *b*" becomes "&lt;b&gt;a&lt;/b&gt; and &lt;i&gt;b&lt;/i&gt;".
        /// </summary>
        private static string NormalizeLegacyInlineMarkup(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            var normalized = Regex.Replace(content, "<strong>", BoldOpenTag, RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, "</strong>", BoldCloseTag, RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, "<em>", ItalicOpenTag, RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, "</em>", ItalicCloseTag, RegexOptions.IgnoreCase);
            normalized = LegacyBoldRegex.Replace(normalized, "<b>$1</b>");
            normalized = LegacyItalicRegex.Replace(normalized, "<i>$1</i>");

            return normalized;
        }

        private static string TrimTrailingDocumentBreak(string text, bool endsAtDocumentEnd)
        {
            if (!endsAtDocumentEnd || string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            return text.EndsWith(Environment.NewLine, StringComparison.Ordinal)
                ? text.Substring(0, text.Length - Environment.NewLine.Length)
                : text;
        }

        /// <summary>
        /// The offset is the plain-text length between the two pointers, so each break counts as
        /// Environment.NewLine. GetTextPointerAtCharacterOffset works in the reverse direction.
        /// </summary>
        private int GetCharacterOffset(TextPointer start, TextPointer end)
        {
            return GetRangePlainText(start, end).Length;
        }

        /// <summary>
        /// Walks context positions from ContentStart, using up text runs by their length and each
        /// visible break by the newline length. With paragraphs "ab" and "cd" and a CRLF newline,
        /// offset 4 skips "ab" (2) and the break (2) and lands at the start of "cd". An offset at a
        /// run's end stays in that run; an offset inside a break returns the break's position; one
        /// past the text returns ContentEnd.
        /// </summary>
        private TextPointer GetTextPointerAtCharacterOffset(int characterOffset)
        {
            var remaining = Math.Max(0, characterOffset);
            var pointer = Document.ContentStart;

            while (pointer != null)
            {
                var context = pointer.GetPointerContext(LogicalDirection.Forward);

                if (context == TextPointerContext.Text)
                {
                    var text = pointer.GetTextInRun(LogicalDirection.Forward);
                    if (remaining <= text.Length)
                    {
                        return pointer.GetPositionAtOffset(remaining, LogicalDirection.Forward) ?? Document.ContentEnd;
                    }

                    remaining -= text.Length;
                    pointer = pointer.GetPositionAtOffset(text.Length, LogicalDirection.Forward);
                    continue;
                }

                if (IsVisibleLineBreakBoundary(pointer, context))
                {
                    if (remaining < Environment.NewLine.Length)
                    {
                        return pointer;
                    }

                    remaining -= Environment.NewLine.Length;
                }

                var next = pointer.GetNextContextPosition(LogicalDirection.Forward);
                if (next == null)
                {
                    break;
                }

                pointer = next;
            }

            return Document.ContentEnd;
        }

        /// <summary>
        /// Counts the end of a LineBreak, and the end of a paragraph unless only ContentEnd follows
        /// it. This matches the trailing break that GetRangePlainText trims, so offsets measured in
        /// either direction agree.
        /// </summary>
        private bool IsVisibleLineBreakBoundary(TextPointer pointer, TextPointerContext context)
        {
            if (context != TextPointerContext.ElementEnd)
            {
                return false;
            }

            if (pointer.Parent is LineBreak)
            {
                return true;
            }

            if (pointer.Parent is Paragraph)
            {
                var next = pointer.GetNextContextPosition(LogicalDirection.Forward);
                return next != null && next.CompareTo(Document.ContentEnd) < 0;
            }

            return false;
        }
    }
}
