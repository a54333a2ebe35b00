using System;
using System.IO;
using System.Text.Json;
using NotDefteri.Models;

namespace NotDefteri.Services
{
    /// <summary>
    /// The editor session, saved as JSON beside the password file.
    /// </summary>
    public static class SessionStorage
    {
        private static string SessionFilePath => Path.Combine(AuthService.SettingsDirectory, "session.json");

        /// <summary>
        /// Null when no session was saved or the file can't be read, so the caller starts from
        /// the defaults.
        /// </summary>
        public static EditorSession? Load()
        {
            try
            {
                return File.Exists(SessionFilePath)
                    ? JsonSerializer.Deserialize<EditorSession>(File.ReadAllText(SessionFilePath))
                    : null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException)
            {
                return null;
            }
        }

        public static void Save(EditorSession session)
        {
            Directory.CreateDirectory(AuthService.SettingsDirectory);
            File.WriteAllText(SessionFilePath, JsonSerializer.Serialize(session));
        }
    }
}
