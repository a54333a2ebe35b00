/*
 * A modal window that collects a password in one of two modes fixed at construction: setup mode
 * shows a second confirmation box, and unlock mode hides it. The dialog only gathers input and
 * closes, comparing nothing itself. After ShowDialog returns true, the caller reads Password and
 * ConfirmPassword, and an errorMessage passed to a new instance explains a rejected attempt.
 */
namespace NotDefteri;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>
/// Uygulama parolası oluşturma ve doğrulama akışı.
/// </summary>
public partial class PasswordDialog : Window
{
    public PasswordDialog(bool isSetupMode, string? errorMessage = null)
    {
        InitializeComponent();

        this.IsSetupMode = isSetupMode;

        if (this.IsSetupMode)
        {
            this.DialogTitleTextBlock.Text = "Parola oluştur";
            this.DialogMessageTextBlock.Text = "Uygulama açılmadan önce sorulacak bir parola belirle.";
            this.ConfirmPasswordPanel.Visibility = Visibility.Visible;
            this.ConfirmButton.Content = "Kaydet";
        }
        else
        {
            this.DialogTitleTextBlock.Text = "Parola gir";
            this.DialogMessageTextBlock.Text = "SellaNo uygulamasını açmak için parolanı gir.";
            this.ConfirmPasswordPanel.Visibility = Visibility.Collapsed;
            this.ConfirmButton.Content = "Aç";
        }

        this.Loaded += (_, _) =>
        {
            // Focus is queued at Input priority so it runs after the window's own Loaded handling.
            // Both logical and keyboard focus are set, so typing starts in the first box.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.PrimaryPasswordBox.Focus();
                Keyboard.Focus(this.PrimaryPasswordBox);
            }), DispatcherPriority.Input);
        };

        this.ShowError(errorMessage);
    }

    public bool IsSetupMode { get; }

    public string Password => this.PrimaryPasswordBox.Password ?? string.Empty;

    public string ConfirmPassword => this.ConfirmPasswordBox.Password ?? string.Empty;

    public void ShowError(string? message)
    {
        this.ErrorTextBlock.Text = message ?? string.Empty;
        // Whitespace-only text counts as no error: the text is stored but the block stays
        // collapsed.
        this.ErrorTextBlock.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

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
        // Enter confirms from any focused control, like the button does. In setup mode this can
        // close the window before the second box is filled, and ConfirmPassword then comes back
        // empty.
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
