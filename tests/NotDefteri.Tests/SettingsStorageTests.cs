/*
 * Tests password and session storage against a temporary config folder so that a user's real
 * settings are never touched. A module initializer points XDG_CONFIG_HOME at that folder before
 * any test runs, and each test first empties the settings folder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using NotDefteri.Models;
using NotDefteri.Services;
using Xunit;

namespace NotDefteri.Tests
{
    internal static class TestConfigHome
    {
        /// <summary>
        /// A new GUID-named folder for each test-process run.
        /// </summary>
        internal static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "notdefteri-config-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs when the test assembly loads, before any test can read SettingsDirectory.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
            // Deletes the whole temporary folder when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (Directory.Exists(Path))
                {
                    Directory.Delete(Path, true);
                }
            };
        }
    }

    public class SettingsStorageTests
    {
        public SettingsStorageTests()
        {
            // Throws before anything is deleted if SettingsDirectory did not resolve inside the
            // temporary folder.
            Assert.StartsWith(TestConfigHome.Path, AuthService.SettingsDirectory);
            if (Directory.Exists(AuthService.SettingsDirectory))
            {
                // Each test starts with neither auth.xml nor session.json present.
                Directory.Delete(AuthService.SettingsDirectory, true);
            }
        }

        [Fact]
        public void Auth_VerifiesStoredPasswordAcrossInstances()
        {
            // A separate instance sets the password, which shows that the check reads the file
            // rather than instance state.
            new AuthService().SetPassword("gizli şifre");

            var auth = new AuthService();

            Assert.True(auth.HasPassword());
            Assert.True(auth.VerifyPassword("gizli şifre"));
            // Differs only in the case of the first letter, and is rejected.
            Assert.False(auth.VerifyPassword("Gizli şifre"));
        }

        [Fact]
        public void Auth_NoPasswordSet()
        {
            var auth = new AuthService();

            Assert.False(auth.HasPassword());
            // Without a file, even the empty password fails.
            Assert.False(auth.VerifyPassword(""));
        }

        [Fact]
        public void Session_RoundTrips()
        {
            SessionStorage.Save(new EditorSession { CurrentNotePath = "/v/a.md", FontSize = 18.5, LanguageCode = "en", PreviewVisible = false, AutosaveIntervalSeconds = 7 });

            var session = SessionStorage.Load();

            Assert.NotNull(session);
            Assert.Equal(("/v/a.md", 18.5, "en", false, 7), (session!.CurrentNotePath, session.FontSize, session.LanguageCode, session.PreviewVisible, session.AutosaveIntervalSeconds));
        }

        [Fact]
        public void Session_MissingOrBrokenFile_LoadsNull()
        {
            Assert.Null(SessionStorage.Load());

            Directory.CreateDirectory(AuthService.SettingsDirectory);
            // Truncated JSON raises a JsonException, which Load turns into null.
            File.WriteAllText(System.IO.Path.Combine(AuthService.SettingsDirectory, "session.json"), "{\"FontSize\":");

            Assert.Null(SessionStorage.Load());
        }
    }
}
