/*
 * Gates startup behind a password. Setup runs if none is stored; otherwise login repeats until it
 * verifies. Only then does the main window open. Cancelling any dialog ends the application, and
 * each loop builds a fresh dialog that shows the previous error.
 */
using System.Windows;
using NotDefteri.Services;

namespace NotDefteri
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Under the default last-window-close mode, closing the password dialog would end the
            // process before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var authService = new AuthService();
            if (!EnsureAuthenticated(authService))
            {
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // Restored once authenticated, so closing the main window exits.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        private bool EnsureAuthenticated(AuthService authService)
        {
            var loginError = string.Empty;

            if (!authService.HasPassword())
            {
                // A newly set password counts as authenticated, with no separate login prompt.
                return ShowPasswordSetupDialog(authService);
            }

            // There is no attempt limit; only a correct password or cancelling ends this loop.
            while (true)
            {
                var loginDialog = new PasswordDialog(false, loginError);
                if (loginDialog.ShowDialog() != true)
                {
                    return false;
                }

                if (authService.VerifyPassword(loginDialog.Password))
                {
                    return true;
                }

                loginError = "Parola yanlış. Tekrar deneyebilirsin.";
            }
        }

        private bool ShowPasswordSetupDialog(AuthService authService)
        {
            var setupError = string.Empty;

            while (true)
            {
                var setupDialog = new PasswordDialog(true, setupError);
                if (setupDialog.ShowDialog() != true)
                {
                    return false;
                }

                // Checks run in order, so "   " fails here, "abc" fails the length rule (3 < 4),
                // and only valid input reaches the match.
                if (string.IsNullOrWhiteSpace(setupDialog.Password))
                {
                    setupError = "Parola boş bırakılamaz.";
                    continue;
                }

                if (setupDialog.Password.Length < 4)
                {
                    setupError = "Parola en az 4 karakter olmalı.";
                    continue;
                }

                if (setupDialog.Password != setupDialog.ConfirmPassword)
                {
                    setupError = "Parolalar eşleşmiyor.";
                    continue;
                }

                authService.SetPassword(setupDialog.Password);
                return true;
            }
        }
    }
}
