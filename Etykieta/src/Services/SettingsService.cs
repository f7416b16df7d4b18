/*
 * Keeps application settings as indented JSON, and the MySQL password as a DPAPI-protected blob.
 * Both files sit in a per-user Etykieta folder under roaming AppData. Load and Save handle the
 * JSON file, while SaveMySqlPassword and LoadMySqlPassword handle the encrypted one. Every failure
 * is caught and, when a logger is attached, logged. Loads fall back to default settings or an
 * empty string instead of throwing.
 */
using System;
using System.Text;
using System.Windows;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;
using static System.Environment;

namespace Etykieta.Services
{
    public class SettingsService : ISettingsService
    {
        private IEventLogger? _log;
        private string JsonPath => Path.Combine(_dir, "settings.json");
        private string SecPath => Path.Combine(_dir, "settings.sec");

        // AppData\Etykieta
        private readonly string _dir = Path.Combine(GetFolderPath(SpecialFolder.ApplicationData), "Etykieta");

        /// <summary>
        /// The logger passed here is stored, as AttachLogger does; without one nothing is logged
        /// until AttachLogger is called.
        /// </summary>
        public SettingsService(IEventLogger? logger = null)
        {
            _log = logger;
            // The folder is created once, at construction.
            EnsureDirectory();
        }

        public void SetLogger(IEventLogger logger) { }

        public void AttachLogger(IEventLogger log)
        {
            _log = log;
        }

        private void EnsureDirectory()
        {
            if (!Directory.Exists(_dir))
                Directory.CreateDirectory(_dir);
        }

        public AppSettings Load()
        {
            // A missing file is not treated as an error: defaults are returned and only an INFO
            // entry is written.
            if (!File.Exists(JsonPath))
            {
                _log?.Log("INFO", "SETTINGS", "LoadDefault", "Brak settings.json – używam wartości domyślnych");
                return new AppSettings();
            }

            try
            {
                string json = File.ReadAllText(JsonPath, Encoding.UTF8);

                // This entry is written before deserializing, so malformed JSON produces both a
                // Load and a LoadFailed entry.
                _log?.Log("INFO", "SETTINGS", "Load", "Wczytano settings.json");

                // Deserialization is case-sensitive on property names. A JSON literal null yields
                // null, which is replaced by defaults.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "SETTINGS", "LoadFailed", ex.Message, new { file = JsonPath });

                MessageBox.Show("Błąd odczytu settings.json:\n" + ex.Message);
                return new AppSettings();
            }
        }

        public void Save(AppSettings settings)
        {
            try
            {
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

                // Save relies on the folder created in the constructor. Failures are only logged,
                // so the caller gets no signal and the user sees nothing.
                File.WriteAllText(JsonPath, json, Encoding.UTF8);

                _log?.Log("INFO", "SETTINGS", "Save", "Zapisano settings.json");
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "SETTINGS", "SaveFailed", ex.Message);
            }
        }

        // ------------------ ZAPISANIE HASŁA ------------------
        public void SaveMySqlPassword(string plainPassword)
        {
            try
            {
                // Unlike Save, this method checks for the folder again before writing.
                if (!Directory.Exists(_dir))
                    Directory.CreateDirectory(_dir);

                // A null password is stored as the encryption of an empty string. The CurrentUser
                // scope means only the same Windows user can decrypt it, and no extra entropy is
                // supplied.
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plainPassword ?? ""),
                    null,
                    DataProtectionScope.CurrentUser
                );

                File.WriteAllBytes(SecPath, encrypted);

                _log?.Log("INFO", "SETTINGS", "PasswordSaved", "Utworzono lub nadpisano settings.sec");
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "SETTINGS", "PasswordSaveFailed", ex.Message);
            }
        }

        // ------------------ ODCZYT HASŁA ------------------
        public string LoadMySqlPassword()
        {
            try
            {
                // Callers get an empty string alike for a missing file, a failed decryption and an
                // empty saved password.
                if (!File.Exists(SecPath))
                {
                    _log?.Log("INFO", "SETTINGS", "PasswordMissing", "Brak pliku settings.sec");
                    return "";
                }

                byte[] encrypted = File.ReadAllBytes(SecPath);

                // A file written under another Windows user fails to decrypt, which lands in the
                // catch and returns an empty string.
                byte[] decrypted = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser
                );

                _log?.Log("INFO", "SETTINGS", "PasswordLoaded", "Odczytano hasło MySQL z settings.sec");

                return Encoding.UTF8.GetString(decrypted);
            }
            catch (Exception ex)
            {
                _log?.Log("ERROR", "SETTINGS", "PasswordLoadFailed", ex.Message);

                return "";
            }
        }
    }
}
