/*
 * Handles the editor toolbar, a snapshot-based undo and redo history, and translation of the
 * selection in the main window. Toolbar handlers for bullets, alignment, bold, italic and
 * underline first record an undo checkpoint unless a history state is being applied, then change
 * the editor and report in the status bar. Each checkpoint is a full copy of markup, selection,
 * caret and alignment pushed onto the undo stack. Undo and redo swap such copies between the two
 * stacks and reload them with _isApplyingEditorHistory set, so the reload records nothing.
 * Translation captures the selection on mouse down, guesses the source language from letters and
 * common words, reuses remembered results by a language-pair key, and writes the result back over
 * the same span with its outer whitespace kept. The remaining handlers wire fonts, menus, speech
 * rate, file upload, preview and dirty tracking to the session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using NotDefteri.Controls;
using NotDefteri.Models;
using NotDefteri.Services;
using Microsoft.Win32;

namespace NotDefteri;

public partial class MainWindow : Window
{
    /// <summary>
    /// Toggles a "- " bullet on each non-blank line of the selection, or of the caret's line when
    /// nothing is selected. If every non-blank line already starts with "- " after its indentation,
    /// the bullets are removed; otherwise one is added to each line. So "a\r\n\r\nb" becomes "-
    /// a\r\n\r\n- b", and "- a\n  - b" becomes "a\n  b". Blank lines pass through unchanged.
    /// </summary>
    private void BulletListButton_Click(object sender, RoutedEventArgs e)
    {
        if (EditorTextBox is null)
            return;

        var selectionStart = EditorTextBox.SelectionStart;
        var selectionLength = EditorTextBox.SelectionLength;
        if (selectionLength == 0)
        {
            // SelectCurrentLineAtCaret moves the selection itself, so the start is read back from
            // the editor instead of being kept from before.
            selectionLength = SelectCurrentLineAtCaret();
            selectionStart = EditorTextBox.SelectionStart;
        }

        var selectedText = EditorTextBox.SelectedText ?? string.Empty;
        // A blank line, or an empty editor where the helper selected nothing, stops here with a
        // hint instead of making an empty edit.
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            StatusTextBlock.Text = "Liste yapmak icin en az bir satir sec";
            EditorTextBox.Focus();
            return;
        }

        // The line ending is taken from the selection so the joined lines keep its style. The
        // split works on "\n" only, which covers both styles once the CRLF pairs are folded.
        var lineEnding = selectedText.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
        var lines = selectedText.Replace("\r\n", "\n").Split('\n');
        var nonEmptyLines = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        var shouldRemoveList = nonEmptyLines.Count > 0 && nonEmptyLines.All(IsBulletedLine);
        var updatedLines = lines.Select(line => ToggleBulletLine(line, shouldRemoveList));
        var replacement = string.Join(lineEnding, updatedLines);

        // Going through ReplaceEditorSelection records an undo checkpoint and leaves the rewritten
        // block selected.
        ReplaceEditorSelection(selectionStart, selectionLength, replacement);
        StatusTextBlock.Text = shouldRemoveList ? "Madde listesi kaldirildi" : "Madde listesi uygulandi";
    }

    /// <summary>
    /// Justify sits outside the center, right, left cycle, so a later cycle click from Justify goes
    /// to Center.
    /// </summary>
    private void JustifyTextButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditorTextAlignment(TextAlignment.Justify, "Metin iki yana hizalandi");
    }

    private void AlignmentCycleButton_Click(object sender, RoutedEventArgs e)
    {
        var nextAlignment = GetNextEditorAlignment();
        ApplyEditorTextAlignment(nextAlignment, GetAlignmentStatusMessage(nextAlignment));
    }

    /// <summary>
    /// Cycles Left or Justify to Center, Center to Right, and Right back to Left. With no editor it
    /// answers Center.
    /// </summary>
    private TextAlignment GetNextEditorAlignment()
    {
        if (EditorTextBox is null)
            return TextAlignment.Center;

        return EditorTextBox.TextAlignment switch
        {
            TextAlignment.Right => TextAlignment.Left,
            TextAlignment.Center => TextAlignment.Right,
            _ => TextAlignment.Center
        };
    }

    /// <summary>
    /// The label names the alignment the next click will apply, matching GetNextEditorAlignment.
    /// Centered text shows the right-align label, right-aligned text shows the left-align label,
    /// and anything else shows the center label.
    /// </summary>
    private string GetAlignmentButtonLabel(TextAlignment currentAlignment)
    {
        return currentAlignment switch
        {
            TextAlignment.Center => "Sağa Hizala",
            TextAlignment.Right => "Sola Hizala",
            _ => "Ortala"
        };
    }

    private string GetAlignmentStatusMessage(TextAlignment alignment)
    {
        return alignment switch
        {
            TextAlignment.Center => "Metin ortalandi",
            TextAlignment.Right => "Metin saga hizalandi",
            _ => "Metin sola hizalandi"
        };
    }

    /// <summary>
    /// Returns quietly while any of the three controls is still null, so it can be called before
    /// the window is fully built.
    /// </summary>
    private void UpdateAlignmentCycleButton()
    {
        if (AlignmentCycleButton is null ||
            AlignmentCycleTextBlock is null ||
            EditorTextBox is null)
        {
            return;
        }

        var label = GetAlignmentButtonLabel(EditorTextBox.TextAlignment);
        AlignmentCycleTextBlock.Text = label;
        AlignmentCycleButton.ToolTip = label;
    }

    /// <summary>
    /// Syncs the three toggle buttons with the formatting at the caret or selection. It runs on
    /// every selection change and after each toggle or history restore.
    /// </summary>
    private void UpdateEditorFormattingButtonsState()
    {
        if (BoldSelectionButton is null ||
            ItalicSelectionButton is null ||
            UnderlineSelectionButton is null ||
            EditorTextBox is null)
        {
            return;
        }

        BoldSelectionButton.IsChecked = IsBoldFormattingActive();
        ItalicSelectionButton.IsChecked = IsItalicFormattingActive();
        UnderlineSelectionButton.IsChecked = IsUnderlineFormattingActive();
    }

    private bool IsBoldFormattingActive()
    {
        return HasSelectionFormatting(TextElement.FontWeightProperty, FontWeights.Bold);
    }

    private bool IsItalicFormattingActive()
    {
        return HasSelectionFormatting(TextElement.FontStyleProperty, FontStyles.Italic);
    }

    /// <summary>
    /// TextDecorations is checked apart from the shared helper because any non-empty decoration
    /// collection counts, not one particular value. A selection with mixed decorations reports
    /// UnsetValue and counts as off.
    /// </summary>
    private bool IsUnderlineFormattingActive()
    {
        if (EditorTextBox is null)
            return false;

        var propertyValue = EditorTextBox.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
        if (propertyValue == DependencyProperty.UnsetValue)
            return false;

        return propertyValue is TextDecorationCollection decorations && decorations.Count > 0;
    }

    /// <summary>
    /// Mixed formatting across the selection yields UnsetValue, which reads as inactive. A
    /// half-bold selection therefore shows the bold button unchecked, and the next toggle applies
    /// bold.
    /// </summary>
    private bool HasSelectionFormatting(DependencyProperty property, object expectedValue)
    {
        if (EditorTextBox is null)
            return false;

        var propertyValue = EditorTextBox.Selection.GetPropertyValue(property);
        if (propertyValue == DependencyProperty.UnsetValue)
            return false;

        return Equals(propertyValue, expectedValue);
    }

    /// <summary>
    /// Selects the run of letters and digits around the caret and returns its length, or 0 when the
    /// caret is not on one. A caret at the end of the text looks at the last character. In "ab cd"
    /// a caret at 5 selects "cd" (start 3, length 2). A caret at 2 sits before the space, so it
    /// returns 0 without changing the selection.
    /// </summary>
    private int SelectWordAtCaret()
    {
        var sourceText = EditorTextBox.Text ?? string.Empty;
        if (sourceText.Length == 0)
            return 0;

        var anchorIndex = Math.Max(0, Math.Min(EditorTextBox.CaretIndex, sourceText.Length));
        if (anchorIndex == sourceText.Length)
            anchorIndex--;

        if (anchorIndex < 0 || !IsBoldableCharacter(sourceText[anchorIndex]))
            return 0;

        var start = anchorIndex;
        var end = anchorIndex;

        while (start > 0 && IsBoldableCharacter(sourceText[start - 1]))
            start--;

        while (end < sourceText.Length - 1 && IsBoldableCharacter(sourceText[end + 1]))
            end++;

        var length = end - start + 1;
        EditorTextBox.SelectionStart = start;
        EditorTextBox.SelectionLength = length;
        return length;
    }

    /// <summary>
    /// Selects the caret's line without its "\n" and returns the length. In "ab\ncd" a caret at 4
    /// finds the newline at 2 by searching back from 3, so start is 3. No newline follows, so end
    /// is 5 and the length is 2. With CRLF text the "\r" stays in the selection.
    /// </summary>
    private int SelectCurrentLineAtCaret()
    {
        var sourceText = EditorTextBox.Text ?? string.Empty;
        if (sourceText.Length == 0)
            return 0;

        var caretIndex = Math.Max(0, Math.Min(EditorTextBox.CaretIndex, sourceText.Length));
        // Searching back from caretIndex - 1 keeps a caret that sits just after a newline on the
        // new line rather than the one before it.
        var start = caretIndex <= 0
            ? -1
            : sourceText.LastIndexOf('\n', Math.Min(caretIndex - 1, sourceText.Length - 1));
        start = start < 0 ? 0 : start + 1;

        var end = sourceText.IndexOf('\n', caretIndex);
        if (end < 0)
            end = sourceText.Length;

        var length = Math.Max(0, end - start);
        EditorTextBox.SelectionStart = start;
        EditorTextBox.SelectionLength = length;
        return length;
    }

    /// <summary>
    /// Runs a WPF editing toggle on the editor and reports which way it went. The state is read
    /// before the command, so the message can say whether formatting was applied or removed. With
    /// no selection the command affects text typed next, hence the typing-mode messages.
    /// </summary>
    private void ToggleEditorSelectionFormatting(
        RoutedUICommand command,
        Func<bool> isFormattingActive,
        string appliedMessage,
        string removedMessage,
        string typingModeEnabledMessage,
        string typingModeDisabledMessage)
    {
        if (EditorTextBox is null)
            return;

        var hadSelection = EditorTextBox.SelectionLength > 0;

        EditorTextBox.Focus();
        var wasActive = isFormattingActive();

        // The checkpoint is taken before the command runs, so one undo restores the markup as it
        // was before the toggle.
        if (!_isApplyingEditorHistory)
        {
            PushUndoCheckpoint();
            ResetTypingHistoryGrouping();
            _lastEditorActionKind = EditorActionKind.TextTransform;
        }

        command.Execute(null, EditorTextBox);

        UpdateEditorFormattingButtonsState();

        StatusTextBlock.Text = hadSelection
            ? (wasActive ? removedMessage : appliedMessage)
            : (wasActive ? typingModeDisabledMessage : typingModeEnabledMessage);

        EditorTextBox.Focus();
    }

    /// <summary>
    /// Replaces a span of the editor and leaves the new text selected, with the caret after it.
    /// Start and length are clamped to the current text: with 10 characters, start 12 and length 5
    /// become start 10 and length 0, an insert at the end. A null replacement deletes the span.
    /// </summary>
    private void ReplaceEditorSelection(int selectionStart, int selectionLength, string replacementText)
    {
        if (!_isApplyingEditorHistory)
        {
            PushUndoCheckpoint();
            ResetTypingHistoryGrouping();
            _lastEditorActionKind = EditorActionKind.TextTransform;
        }

        var sourceText = EditorTextBox.Text ?? string.Empty;
        var safeStart = Math.Max(0, Math.Min(selectionStart, sourceText.Length));
        var safeLength = Math.Max(0, Math.Min(selectionLength, sourceText.Length - safeStart));
        var safeReplacement = replacementText ?? string.Empty;

        EditorTextBox.Select(safeStart, safeLength);
        EditorTextBox.SelectedText = safeReplacement;
        EditorTextBox.SelectionStart = safeStart;
        EditorTextBox.SelectionLength = safeReplacement.Length;
        EditorTextBox.CaretIndex = safeStart + safeReplacement.Length;
        EditorTextBox.Focus();
    }

    /// <summary>
    /// Clears both history stacks. On a WPF text box, turning IsUndoEnabled off empties its
    /// built-in undo stack, so switching it off and back on clears that stack too. The requery lets
    /// undo and redo commands refresh their enabled state.
    /// </summary>
    private void ResetEditorUndoHistory()
    {
        _editorUndoStack.Clear();
        _editorRedoStack.Clear();
        ResetTypingHistoryGrouping();

        if (EditorTextBox is null)
            return;

        var wasUndoEnabled = EditorTextBox.IsUndoEnabled;
        EditorTextBox.IsUndoEnabled = false;
        EditorTextBox.IsUndoEnabled = wasUndoEnabled;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Alignment changes are recorded in history and also written to the session at once through
    /// SaveSession.
    /// </summary>
    private void ApplyEditorTextAlignment(TextAlignment alignment, string statusMessage)
    {
        if (EditorTextBox is null)
            return;

        if (!_isApplyingEditorHistory)
        {
            PushUndoCheckpoint();
            ResetTypingHistoryGrouping();
            _lastEditorActionKind = EditorActionKind.Alignment;
        }

        EditorTextBox.TextAlignment = alignment;
        UpdateAlignmentCycleButton();
        StatusTextBlock.Text = statusMessage;
        SaveSession();
        EditorTextBox.Focus();
    }

    /// <summary>
    /// Records the current editor state before a change. A state equal to the top of the stack is
    /// not pushed twice. Redo is cleared either way, because a new change leaves the redone path
    /// stale.
    /// </summary>
    private void PushUndoCheckpoint()
    {
        if (_isApplyingEditorHistory || EditorTextBox is null)
            return;

        var state = CaptureEditorHistoryState();
        if (_editorUndoStack.Count == 0 || !AreEditorHistoryStatesEqual(_editorUndoStack.Peek(), state))
        {
            _editorUndoStack.Push(state);
        }

        _editorRedoStack.Clear();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Both plain text and markup are stored; the plain text is the reload fallback when the markup
    /// is empty.
    /// </summary>
    private EditorHistoryState CaptureEditorHistoryState()
    {
        return new EditorHistoryState
        {
            Text = EditorTextBox?.Text ?? string.Empty,
            MarkupText = EditorTextBox?.MarkupText ?? string.Empty,
            SelectionStart = EditorTextBox?.SelectionStart ?? 0,
            SelectionLength = EditorTextBox?.SelectionLength ?? 0,
            CaretIndex = EditorTextBox?.CaretIndex ?? 0,
            Alignment = EditorTextBox?.TextAlignment ?? TextAlignment.Left
        };
    }

    /// <summary>
    /// Equality uses markup, selection, caret and alignment, not the plain text. A null on either
    /// side compares unequal.
    /// </summary>
    private static bool AreEditorHistoryStatesEqual(EditorHistoryState? left, EditorHistoryState? right)
    {
        if (left is null || right is null)
            return false;

        return string.Equals(left.MarkupText, right.MarkupText, StringComparison.Ordinal) &&
            left.SelectionStart == right.SelectionStart &&
            left.SelectionLength == right.SelectionLength &&
            left.CaretIndex == right.CaretIndex &&
            left.Alignment == right.Alignment;
    }

    /// <summary>
    /// Pops the latest checkpoint and restores it, moving the present state onto redo. When the top
    /// checkpoint equals the present state, as after a checkpoint with no change following it, that
    /// entry is dropped and the one beneath is used instead.
    /// </summary>
    private void UndoEditorChange()
    {
        if (EditorTextBox is null)
            return;

        if (_editorUndoStack.Count == 0)
        {
            StatusTextBlock.Text = "Geri alinacak bir karakter veya islem yok";
            EditorTextBox.Focus();
            return;
        }

        // The kind is read before restoring because the restore resets it to None, and the status
        // message depends on whether the undone step was a deletion.
        var previousActionKind = _lastEditorActionKind;
        var current = CaptureEditorHistoryState();
        var previous = _editorUndoStack.Pop();
        if (AreEditorHistoryStatesEqual(current, previous))
        {
            if (_editorUndoStack.Count == 0)
            {
                StatusTextBlock.Text = "Geri alinacak bir karakter veya islem yok";
                EditorTextBox.Focus();
                return;
            }

            previous = _editorUndoStack.Pop();
        }

        _editorRedoStack.Push(current);
        ApplyEditorHistoryState(previous);
        ResetTypingHistoryGrouping();
        _lastEditorActionKind = EditorActionKind.None;
        StatusTextBlock.Text = previousActionKind == EditorActionKind.Deleting
            ? "Son silme islemi geri yüklendi"
            : "Son karakter veya islem geri alindi";
        EditorTextBox.Focus();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Mirrors undo: the present state goes onto the undo stack and the popped redo state is
    /// applied. Unlike undo, it does not check for an equal top entry.
    /// </summary>
    private void RedoEditorChange()
    {
        if (EditorTextBox is null || _editorRedoStack.Count == 0)
        {
            StatusTextBlock.Text = "Yinelenecek bir karakter veya islem yok";
            EditorTextBox?.Focus();
            return;
        }

        var current = CaptureEditorHistoryState();
        var next = _editorRedoStack.Pop();
        _editorUndoStack.Push(current);
        ApplyEditorHistoryState(next);
        ResetTypingHistoryGrouping();
        _lastEditorActionKind = EditorActionKind.None;
        StatusTextBlock.Text = "Son karakter veya islem yeniden uygulandi";
        EditorTextBox.Focus();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// While _isApplyingEditorHistory is set, the checkpoint-recording paths return early, so
    /// loading the snapshot records nothing. The finally block clears the flag even if loading
    /// throws.
    /// </summary>
    private void ApplyEditorHistoryState(EditorHistoryState state)
    {
        if (state is null || EditorTextBox is null)
            return;

        _isApplyingEditorHistory = true;
        try
        {
            EditorTextBox.LoadMarkup(string.IsNullOrEmpty(state.MarkupText)
                ? state.Text ?? string.Empty
                : state.MarkupText);
            EditorTextBox.TextAlignment = state.Alignment;

            // Selection and caret are clamped against the reloaded text, whose length can differ
            // from what the stored numbers expect.
            var text = EditorTextBox.Text ?? string.Empty;
            var selectionStart = Math.Max(0, Math.Min(state.SelectionStart, text.Length));
            var selectionLength = Math.Max(0, Math.Min(state.SelectionLength, text.Length - selectionStart));
            var caretIndex = Math.Max(0, Math.Min(state.CaretIndex, text.Length));

            EditorTextBox.SelectionStart = selectionStart;
            EditorTextBox.SelectionLength = selectionLength;
            EditorTextBox.CaretIndex = caretIndex;
        }
        finally
        {
            _isApplyingEditorHistory = false;
        }

        UpdateAlignmentCycleButton();
        UpdateEditorFormattingButtonsState();
    }

    /// <summary>
    /// A checkpoint before every piece of typed input makes each undo step back over one input.
    /// Empty input records nothing.
    /// </summary>
    private void PrepareUndoCheckpointForTextInput(string? inputText)
    {
        if (_isApplyingEditorHistory || EditorTextBox is null || string.IsNullOrEmpty(inputText))
            return;

        PushUndoCheckpoint();
        _lastEditorActionKind = EditorActionKind.Typing;
    }

    /// <summary>
    /// Records a checkpoint only when the key will remove something. Backspace needs a selection or
    /// a caret after position 0, and Delete needs a selection or a caret before the end. Backspace
    /// at 0 with nothing selected records nothing.
    /// </summary>
    private void PrepareUndoCheckpointForDeletion(Key key)
    {
        if (_isApplyingEditorHistory || EditorTextBox is null)
            return;

        var text = EditorTextBox.Text ?? string.Empty;
        var hasSelection = EditorTextBox.SelectionLength > 0;
        var canDeleteByCaret = key == Key.Back
            ? EditorTextBox.CaretIndex > 0
            : EditorTextBox.CaretIndex < text.Length;

        if (!hasSelection && !canDeleteByCaret)
            return;

        PushUndoCheckpoint();
        _lastEditorActionKind = EditorActionKind.Deleting;
    }

    private void ResetTypingHistoryGrouping()
    {
    }

    private static bool IsNavigationKey(Key key)
    {
        return key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown;
    }

    /// <summary>
    /// Indentation is ignored, so "   - item" counts as bulleted. A bare "-" with no space after it
    /// does not.
    /// </summary>
    private static bool IsBulletedLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        var trimmed = line.TrimStart();
        return trimmed.StartsWith("- ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps the line's indentation in front. Adding turns "  item" into "  - item". Removing
    /// strips exactly the two characters "- " and leaves lines without a bullet as they are.
    /// </summary>
    private static string ToggleBulletLine(string line, bool removeBullet)
    {
        if (string.IsNullOrWhiteSpace(line))
            return line;

        var trimmed = line.TrimStart();
        var leadingWhitespace = line.Substring(0, line.Length - trimmed.Length);

        if (removeBullet)
        {
            if (!trimmed.StartsWith("- ", StringComparison.Ordinal))
                return line;

            return leadingWhitespace + trimmed.Substring(2);
        }

        return leadingWhitespace + "- " + trimmed;
    }

    private static bool IsBoldableCharacter(char character)
    {
        return char.IsLetterOrDigit(character);
    }

    /// <summary>
    /// Reports whether any code point falls in the bold ranges. The index steps past a high
    /// surrogate, so each pair is read once as one code point.
    /// </summary>
    private static bool IsBoldUnicodeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        for (var i = 0; i < text.Length; i++)
        {
            var codePoint = char.ConvertToUtf32(text, i);
            if (char.IsHighSurrogate(text[i]))
                i++;

            if (IsBoldUnicodeCodePoint(codePoint))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The three ranges are the targets ConvertPlainCharacterToBold maps A-Z, a-z and 0-9 onto: 26,
    /// 26 and 10 consecutive code points.
    /// </summary>
    private static bool IsBoldUnicodeCodePoint(int codePoint)
    {
        return (codePoint >= 0x1D5D4 && codePoint <= 0x1D5ED) ||
               (codePoint >= 0x1D5EE && codePoint <= 0x1D607) ||
               (codePoint >= 0x1D7EC && codePoint <= 0x1D7F5);
    }

    /// <summary>
    /// Each mapped character becomes a surrogate pair of two chars, so the builder is sized for
    /// twice the input.
    /// </summary>
    private static string ConvertPlainTextToBoldUnicode(string text)
    {
        var builder = new StringBuilder(text.Length * 2);
        foreach (var character in text)
        {
            builder.Append(ConvertPlainCharacterToBold(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reverses the mapping one code point at a time; characters outside the ranges are written
    /// back unchanged.
    /// </summary>
    private static string ConvertBoldUnicodeToPlain(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var codePoint = char.ConvertToUtf32(text, i);
            if (char.IsHighSurrogate(text[i]))
                i++;

            builder.Append(ConvertBoldCodePointToPlain(codePoint));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Offsets from each range start follow ASCII order. 'C' is 2 past 'A', so it maps to 0x1D5D4 +
    /// 2 = 0x1D5D6, and ConvertBoldCodePointToPlain maps that back to 'C'. Letters outside A-Z and
    /// a-z, such as 'ç', stay as they are.
    /// </summary>
    private static string ConvertPlainCharacterToBold(char character)
    {
        if (character is >= 'A' and <= 'Z')
            return char.ConvertFromUtf32(0x1D5D4 + (character - 'A'));

        if (character is >= 'a' and <= 'z')
            return char.ConvertFromUtf32(0x1D5EE + (character - 'a'));

        if (character is >= '0' and <= '9')
            return char.ConvertFromUtf32(0x1D7EC + (character - '0'));

        return character.ToString();
    }

    private static string ConvertBoldCodePointToPlain(int codePoint)
    {
        if (codePoint is >= 0x1D5D4 and <= 0x1D5ED)
            return ((char)('A' + (codePoint - 0x1D5D4))).ToString();

        if (codePoint is >= 0x1D5EE and <= 0x1D607)
            return ((char)('a' + (codePoint - 0x1D5EE))).ToString();

        if (codePoint is >= 0x1D7EC and <= 0x1D7F5)
            return ((char)('0' + (codePoint - 0x1D7EC))).ToString();

        return char.ConvertFromUtf32(codePoint);
    }

    /// <summary>
    /// Translates Turkish-looking text to English and anything else to Turkish.
    /// </summary>
    private async void TranslateSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedText = GetActiveSelectedText();
        var preferredLanguage = IsProbablyTurkishText(selectedText) ? "en" : "tr";
        await TranslateActiveSelectionAsync(preferredLanguage);
    }

    /// <summary>
    /// Runs on mouse down, before the click can take focus or move the selection, so the span still
    /// marked at that moment is kept for the click handler.
    /// </summary>
    private void TranslateLanguageButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CapturePendingTranslationSelection();
    }

    /// <summary>
    /// The button's Tag holds the target language code; a missing or unknown tag becomes "tr"
    /// during normalization.
    /// </summary>
    private async void TranslateLanguageButton_Click(object sender, RoutedEventArgs e)
    {
        var languageCode = (sender as FrameworkElement)?.Tag as string;
        await TranslateActiveSelectionAsync(languageCode);
    }

    /// <summary>
    /// Normalizes the target, reads the selection or the captured text, and guesses the source
    /// language. It then either reuses a remembered result or calls the translation service. Any
    /// failure, including one in the service call, ends in the catch with a status message and
    /// leaves the text untouched.
    /// </summary>
    private async Task TranslateActiveSelectionAsync(string? targetLanguageCode)
    {
        try
        {
            targetLanguageCode = NormalizeTranslationLanguageCode(targetLanguageCode);
            var sourceText = GetActiveSelectedText();
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                StatusTextBlock.Text = T("TranslationNoSelection");
                return;
            }

            StatusTextBlock.Text = T("TranslationInProgress");
            var detectedLanguage = DetectTranslationLanguage(sourceText, targetLanguageCode);
            var memoryKey = BuildTranslationMemoryKey(sourceText, detectedLanguage, targetLanguageCode);
            // A remembered result is written at once with no await, so the selection cannot move
            // in between and needs no pinning.
            if (_translationMemory.TryGetValue(memoryKey, out var rememberedTranslation) &&
                !string.IsNullOrWhiteSpace(rememberedTranslation))
            {
                ReplaceActiveSelection(rememberedTranslation);
                StatusTextBlock.Text = T("TranslationDone");
                return;
            }

            // The span is pinned before the await as a text range, which follows edits, and is
            // selected again after it, so typing or clicking meanwhile cannot move the result.
            var targetEditor = (WeeklyPlannerOverlay.Visibility == Visibility.Visible ? GetCurrentWeeklyPlannerEditor() : null) ?? EditorTextBox;
            // Clicking the button can clear the main editor's selection, so the span captured on
            // mouse down is selected again before it is pinned.
            if (ReferenceEquals(targetEditor, EditorTextBox) && EditorTextBox.SelectionLength == 0)
                EditorTextBox.Select(_pendingEditorSelectionStart, _pendingEditorSelectionLength);
            var targetRange = new TextRange(targetEditor.Selection.Start, targetEditor.Selection.End);
            var translatedText = await _translationService.TranslateAsync(sourceText, detectedLanguage, targetLanguageCode);
            RememberTranslation(memoryKey, translatedText);
            targetEditor.Selection.Select(targetRange.Start, targetRange.End);
            ReplaceActiveSelection(translatedText);
            StatusTextBlock.Text = T("TranslationDone");
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = Tf("TranslationFailed", ex.Message);
        }
    }

    /// <summary>
    /// Blank keys or results are not stored, so an empty answer is requested again next time.
    /// </summary>
    private void RememberTranslation(string memoryKey, string? translatedText)
    {
        if (string.IsNullOrWhiteSpace(memoryKey) || string.IsNullOrWhiteSpace(translatedText))
            return;

        _translationMemory[memoryKey] = translatedText;
    }

    /// <summary>
    /// Builds "source|target|text" with the text trimmed. So "  merhaba " from tr to en shares the
    /// key "tr|en|merhaba" with "merhaba".
    /// </summary>
    private static string BuildTranslationMemoryKey(string sourceText, string sourceLanguageCode, string targetLanguageCode)
    {
        return $"{NormalizeTranslationLanguageCode(sourceLanguageCode)}|{NormalizeTranslationLanguageCode(targetLanguageCode)}|{(sourceText ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// Uses the guessed language when there is one. Otherwise it falls back to the UI language,
    /// unless that equals the target, and then to the other of English and Turkish. With no guess,
    /// UI "tr" and target "tr", the source is "en".
    /// </summary>
    private string DetectTranslationLanguage(string text, string targetLanguageCode)
    {
        var probableLanguage = DetectProbableLanguage(text);
        targetLanguageCode = NormalizeTranslationLanguageCode(targetLanguageCode);

        if (!string.IsNullOrWhiteSpace(probableLanguage))
            return probableLanguage;

        var fallback = NormalizeTranslationLanguageCode(_localizationService.CurrentLanguageCode);
        if (!string.Equals(fallback, targetLanguageCode, StringComparison.OrdinalIgnoreCase))
            return fallback;

        return targetLanguageCode == "en" ? "tr" : "en";
    }

    /// <summary>
    /// Azerbaijani is tested first because its text can also hold letters such as ü or ş, which the
    /// Turkish check accepts.
    /// </summary>
    private static string DetectProbableLanguage(string text)
    {
        if (IsProbablyAzerbaijaniText(text))
            return "az";

        if (IsProbablyTurkishText(text))
            return "tr";

        if (IsProbablyEnglishText(text))
            return "en";

        return string.Empty;
    }

    /// <summary>
    /// Only tr, en and az survive, after trimming and lowercasing. " EN " gives "en", while "de",
    /// null or empty give "tr".
    /// </summary>
    private static string NormalizeTranslationLanguageCode(string? languageCode)
    {
        var normalized = (languageCode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "tr" or "en" or "az" ? normalized : "tr";
    }

    /// <summary>
    /// Any of the listed Turkish letters decides at once. Otherwise listed Turkish and English
    /// words, each needing a space on both sides, are counted, and Turkish must score higher: "sen
    /// ve ben" scores 1 to 0. The text is not padded, so a listed word at the very start or end
    /// does not count.
    /// </summary>
    private static bool IsProbablyTurkishText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        if (trimmed.IndexOfAny(['ç', 'Ç', 'ğ', 'Ğ', 'ı', 'İ', 'ö', 'Ö', 'ş', 'Ş', 'ü', 'Ü']) >= 0)
            return true;

        var lower = trimmed.ToLowerInvariant();
        string[] turkishTokens = [" ve ", " bir ", " için ", " ama ", " sonra ", " kadar ", " gibi ", " çünkü ", " veya ", " ile "];
        string[] englishTokens = [" the ", " and ", " is ", " are ", " was ", " were ", " with ", " for ", " to ", " of "];

        var turkishScore = turkishTokens.Count(token => lower.Contains(token));
        var englishScore = englishTokens.Count(token => lower.Contains(token));

        return turkishScore > englishScore;
    }

    /// <summary>
    /// Unlike the Turkish check, the text is padded with spaces, so a leading "the" counts. One
    /// listed word is enough.
    /// </summary>
    private static bool IsProbablyEnglishText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var lower = " " + text.Trim().ToLowerInvariant() + " ";
        string[] englishTokens =
        [
            " the ", " and ", " is ", " are ", " was ", " were ", " with ", " for ",
            " to ", " of ", " this ", " that "
        ];

        return englishTokens.Count(token => lower.Contains(token)) > 0;
    }

    /// <summary>
    /// Requires ə, x or q somewhere in the text; then a listed word or an ə confirms it. "xal"
    /// alone fails, since it has neither a listed word nor ə.
    /// </summary>
    private static bool IsProbablyAzerbaijaniText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        if (trimmed.IndexOfAny(['ə', 'Ə', 'x', 'X', 'q', 'Q']) < 0)
            return false;

        var lower = trimmed.ToLowerInvariant();
        string[] azeriTokens = [" və ", " üçün ", " mən ", " sən ", " deyil ", " burada ", " olacaq "];
        if (azeriTokens.Any(token => lower.Contains(token)))
            return true;

        return trimmed.IndexOfAny(['ə', 'Ə']) >= 0;
    }

    /// <summary>
    /// Prefers the weekly planner editor's selection while its overlay is shown, then the main
    /// editor's selection, then the text captured on mouse down. Live selections are trimmed here.
    /// </summary>
    private string GetActiveSelectedText()
    {
        if (WeeklyPlannerOverlay.Visibility == Visibility.Visible)
        {
            var weeklyEditor = GetCurrentWeeklyPlannerEditor();
            if (weeklyEditor is not null)
            {
                var weeklySelection = new TextRange(weeklyEditor.Selection.Start, weeklyEditor.Selection.End).Text?.Trim();
                if (!string.IsNullOrWhiteSpace(weeklySelection))
                    return weeklySelection;
            }
        }

        var selectedText = EditorTextBox.SelectedText?.Trim();
        if (!string.IsNullOrWhiteSpace(selectedText))
            return selectedText;

        return _pendingTranslationText ?? string.Empty;
    }

    /// <summary>
    /// Writes the translation over the span it came from, then clears all captured selection state
    /// so a later translation cannot reuse an old span.
    /// </summary>
    private void ReplaceActiveSelection(string translatedText)
    {
        if (WeeklyPlannerOverlay.Visibility == Visibility.Visible)
        {
            var weeklyEditor = GetCurrentWeeklyPlannerEditor();
            if (weeklyEditor is not null)
            {
                var currentSelection = new TextRange(weeklyEditor.Selection.Start, weeklyEditor.Selection.End).Text;
                // In the planner, a blank live selection means the click cleared it, so the text
                // pointers captured on mouse down are used instead.
                if (string.IsNullOrWhiteSpace(currentSelection) &&
                    _pendingWeeklySelectionStart is not null &&
                    _pendingWeeklySelectionEnd is not null)
                {
                    var selection = new TextRange(_pendingWeeklySelectionStart, _pendingWeeklySelectionEnd);
                    selection.Text = KeepOuterWhitespace(selection.Text, translatedText);
                }
                else
                {
                    weeklyEditor.Selection.Text = KeepOuterWhitespace(currentSelection, translatedText);
                }

                _pendingWeeklySelectionStart = null;
                _pendingWeeklySelectionEnd = null;
                _pendingTranslationText = string.Empty;
                weeklyEditor.Focus();
                return;
            }
        }

        // When the main editor has no live selection, the captured start and length are used.
        // ReplaceEditorSelection then records the change for undo.
        var replacementStart = EditorTextBox.SelectionLength > 0
            ? EditorTextBox.SelectionStart
            : _pendingEditorSelectionStart;
        var replacementLength = EditorTextBox.SelectionLength > 0
            ? EditorTextBox.SelectionLength
            : _pendingEditorSelectionLength;

        EditorTextBox.Select(replacementStart, replacementLength);
        ReplaceEditorSelection(replacementStart, replacementLength, KeepOuterWhitespace(EditorTextBox.SelectedText, translatedText));
        _pendingEditorSelectionStart = 0;
        _pendingEditorSelectionLength = 0;
        _pendingTranslationText = string.Empty;
        EditorTextBox.Focus();
    }

    /// <summary>
    /// The text is trimmed before it is translated, so the whitespace around the replaced span,
    /// such as a selected line break, is put back around the result.
    /// </summary>
    private static string KeepOuterWhitespace(string spanText, string? translatedText)
    {
        // "  hello\n" keeps "  " in front of the translation and "\n" behind it. An all-whitespace
        // span keeps all of it in front.
        var withoutLeading = spanText.TrimStart();
        return spanText[..^withoutLeading.Length] + (translatedText ?? string.Empty) + withoutLeading[withoutLeading.TrimEnd().Length..];
    }

    private void TranslateSelectionButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CapturePendingTranslationSelection();
    }

    /// <summary>
    /// Every captured field is cleared first, so a click with nothing selected never reuses an
    /// older span. While the planner overlay is shown, only the planner editor is read and the main
    /// editor is skipped.
    /// </summary>
    private void CapturePendingTranslationSelection()
    {
        _pendingTranslationText = string.Empty;
        _pendingEditorSelectionStart = 0;
        _pendingEditorSelectionLength = 0;
        _pendingWeeklySelectionStart = null;
        _pendingWeeklySelectionEnd = null;

        if (WeeklyPlannerOverlay.Visibility == Visibility.Visible)
        {
            var weeklyEditor = GetCurrentWeeklyPlannerEditor();
            if (weeklyEditor is not null)
            {
                var selectedText = new TextRange(weeklyEditor.Selection.Start, weeklyEditor.Selection.End).Text;
                if (!string.IsNullOrWhiteSpace(selectedText))
                {
                    _pendingTranslationText = selectedText.Trim();
                    _pendingWeeklySelectionStart = weeklyEditor.Selection.Start;
                    _pendingWeeklySelectionEnd = weeklyEditor.Selection.End;
                }
            }

            return;
        }

        if (EditorTextBox.SelectionLength > 0 && !string.IsNullOrWhiteSpace(EditorTextBox.SelectedText))
        {
            _pendingTranslationText = EditorTextBox.SelectedText.Trim();
            _pendingEditorSelectionStart = EditorTextBox.SelectionStart;
            _pendingEditorSelectionLength = EditorTextBox.SelectionLength;
        }
    }

    /// <summary>
    /// The menu item's Tag is parsed with invariant culture, so "1.5" always reads as one and a
    /// half. A tag that is not a number leaves the rate unchanged.
    /// </summary>
    private void SpeechRatePresetMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem)
            return;

        if (!double.TryParse(
            Convert.ToString(menuItem.Tag, CultureInfo.InvariantCulture),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var sliderValue))
        {
            return;
        }

        // The parsed value is normalized before it is applied and shown, and then it is persisted.
        _speechRateSliderValue = NormalizeSpeechRateSliderValue(sliderValue);
        ApplySpeechRate();
        UpdateSettingsView();
        SaveSession();
        StatusTextBlock.Text = "Ses hizi ayarlandi: " + GetSpeechRateDisplayText();
    }

    /// <summary>
    /// Inserts "[[title]]" at the selection start with length 0, so any selected text is kept and
    /// ends up after the link. With no search result selected, a default title is used.
    /// </summary>
    private void InsertLinkButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedNote = SearchResultsListBox.SelectedItem as Models.SearchResult;
        var noteTitle = selectedNote?.Title ?? "Bağlantılı Not";
        var snippet = $"[[{noteTitle}]]";

        var caretIndex = EditorTextBox.SelectionStart;
        ReplaceEditorSelection(caretIndex, 0, snippet);
    }

    private void ExportHtmlButton_Click(object sender, RoutedEventArgs e)
    {
        ExportCurrentNoteToHtml();
    }

    /// <summary>
    /// Imports a text file as a new note in the selected folder. Unsaved changes to the open note
    /// are saved first, and the import stops if that save fails, because opening the new note
    /// replaces the editor content.
    /// </summary>
    private void UploadNoteFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isDirty && !string.IsNullOrWhiteSpace(_currentNotePath))
        {
            if (!SaveCurrentNote(silent: true))
                return;
        }

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dosya yükle",
            Filter = "Markdown ve metin dosyalari|*.md;*.txt|Tum dosyalar|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (openFileDialog.ShowDialog() != true)
            return;

        try
        {
            var text = File.ReadAllText(openFileDialog.FileName);
            var title = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
            // The note is created empty and the file's text is then saved into it. Read and save
            // errors land in the catch, and nothing is opened.
            var notePath = _vaultService.CreateNote(GetSelectedFolderPath(), title, null);
            _vaultService.SaveNote(notePath, text);

            RefreshVault();
            OpenNote(notePath, false);
            _contextMenuTarget = null;
            StatusTextBlock.Text = "Dosya yüklendi: " + title;
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "Dosya yüklenemedi: " + ex.Message;
        }
    }

    private void EditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Loading a note is no edit, and the utility views have no note to save.
        if (_isLoadingEditorContent || string.IsNullOrWhiteSpace(_currentNotePath))
            return;

        _isDirty = true;
        StatusTextBlock.Text = T("Creating");
        UpdateWindowTitle();
        // Stopping and starting each timer pushes its next tick back, so autosave, preview refresh
        // and link suggestions run once the edits pause rather than after every keystroke.
        foreach (var timer in new[] { _autosaveTimer, _liveRefreshTimer, _linkSuggestionTimer })
        {
            timer.Stop();
            timer.Start();
        }
    }

    /// <summary>
    /// Runs before the typed text reaches the editor, so the checkpoint holds the state without it.
    /// </summary>
    private void EditorTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        PrepareUndoCheckpointForTextInput(e.Text);
    }

    private void EditorTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Deletion keys record their checkpoint before the key acts. Navigation keys only reset
        // the action kind, so a later undo is not reported as restoring a deletion.
        if (e.Key is Key.Back or Key.Delete)
        {
            PrepareUndoCheckpointForDeletion(e.Key);
        }
        else if (IsNavigationKey(e.Key))
        {
            ResetTypingHistoryGrouping();
            _lastEditorActionKind = EditorActionKind.None;
        }
    }

    private void EditorTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateEditorFormattingButtonsState();
    }

    /// <summary>
    /// Builds the four status messages from the formatting name plus a suffix in Turkish, English
    /// or Azerbaijani.
    /// </summary>
    private void ToggleEditorSelectionFormatting(RoutedUICommand command, Func<bool> isFormattingActive, string formattingName)
    {
        ToggleEditorSelectionFormatting(
            command,
            isFormattingActive,
            formattingName + L(" uygulandı", " applied", " tətbiq edildi"),
            formattingName + L(" kaldırıldı", " removed", " götürüldü"),
            formattingName + L(" yazımı açık", " typing on", " yazısı açıq"),
            formattingName + L(" yazımı kapalı", " typing off", " yazısı bağlı"));
    }

    private void BoldSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleEditorSelectionFormatting(EditingCommands.ToggleBold, IsBoldFormattingActive, T("Bold"));
    }

    private void ItalicSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleEditorSelectionFormatting(EditingCommands.ToggleItalic, IsItalicFormattingActive, L("İtalik", "Italic", "Kursiv"));
    }

    private void UnderlineSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleEditorSelectionFormatting(EditingCommands.ToggleUnderline, IsUnderlineFormattingActive, L("Altı çizili", "Underline", "Altdan xətt"));
    }

    /// <summary>
    /// Changing the slider raises EditorFontSlider_ValueChanged, which resizes and saves; the
    /// slider keeps the value inside its own range.
    /// </summary>
    private void FontDecreaseButton_Click(object sender, RoutedEventArgs e)
    {
        EditorFontSlider.Value -= 1;
    }

    private void FontIncreaseButton_Click(object sender, RoutedEventArgs e)
    {
        EditorFontSlider.Value += 1;
    }

    private void EditorFontSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The constructor applies the stored size itself.
        if (_isInitializing)
            return;

        // The slider shows a display size, which is mapped to the actual font size before it is
        // applied and stored in the session.
        EditorTextBox.FontSize = MapEditorFontDisplaySizeToActual(EditorFontSlider.Value);
        _session.FontSize = EditorTextBox.FontSize;
        UpdateEditorFontSizeText();
        UpdateSettingsView();
        SaveSession();
    }

    private void EditorStylesButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the font style card between shown and collapsed.
        EditorStylesCard.Visibility = EditorStylesCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EditorFontPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // The preset button's DataContext carries the font name; anything else is ignored.
        if ((sender as FrameworkElement)?.DataContext is not string fontName)
            return;

        ApplyEditorFontFamily(fontName);
        UpdateSettingsView();
        SaveSession();
        StatusTextBlock.Text = L("Yazı stili ayarlandı: ", "Font set: ", "Şrift ayarlandı: ") + fontName;
    }

    private void WeeklyPlannerFontPresetButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is string fontName)
            ApplyWeeklyPlannerFontFamily(fontName);
    }

    /// <summary>
    /// The language, theme and speech-rate buttons open their menus on a left click too.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button that has a ContextMenu passes. Anchoring the menu to the bottom of the
        // button opens it just below.
        if (sender is not Button { ContextMenu: { } menu } button)
            return;

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string languageCode)
            ApplyLanguage(languageCode, true);
    }

    private void ThemeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string themeCode)
            ApplyTheme(themeCode, true);
    }

    private void LivePreviewCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The constructor sets the stored state before any note is open.
        if (_isInitializing)
            return;

        // Turning the preview on or off renders it at once from the current title and editor
        // markup.
        _session.PreviewVisible = LivePreviewCheckBox.IsChecked == true;
        RenderPreview(new NoteDocument { Title = CurrentNoteTitleTextBlock.Text, Content = GetEditorMarkupText() });
        UpdateSettingsView();
        SaveSession();
    }

    private void OutlineListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a heading in the outline scrolls the editor to that heading's line.
        if (OutlineListBox.SelectedItem is NoteHeading heading)
            EditorTextBox.ScrollToLine(heading.LineNumber);
    }
}
