/*
 * A modal window that asks for one line of text, prefilled with initialValue, or empty when that
 * is null. Enter or the confirm button closes it with DialogResult true, and Escape or cancel
 * closes it with false. The caller then reads ResponseText.
 */
namespace NotDefteri;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>
/// Tek satırlık metin sormak için kullanılan kısa basit popup.
/// </summary>
public partial class PromptDialog : Window
{
    public PromptDialog(string title, string message, string initialValue)
    {
        InitializeComponent();

        this.PromptTitleTextBlock.Text = title;
        this.PromptMessageTextBlock.Text = message;
        this.NameTextBox.Text = initialValue ?? string.Empty;

        this.Loaded += (_, _) =>
        {
            // The work is queued at Input priority so focus, caret and selection are applied once
            // the loaded window can take keyboard focus.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.NameTextBox.Focus();
                Keyboard.Focus(this.NameTextBox);
                this.NameTextBox.CaretIndex = this.NameTextBox.Text.Length;
                // Selecting comes last, as moving the caret clears a selection; typing then
                // replaces the initial value.
                this.NameTextBox.SelectAll();
            }), DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Leading and trailing spaces are trimmed, so a reply of only spaces comes back as an empty
    /// string for the caller to handle.
    /// </summary>
    public string ResponseText => this.NameTextBox.Text?.Trim() ?? string.Empty;

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.DialogResult = true;
        }
        else if (e.Key == Key.Escape)
        {
            this.DialogResult = false;
        }
    }
}
