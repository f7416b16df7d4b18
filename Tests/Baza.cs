using System;
using System.IO;
using System.Threading;
using Etykieta;
using Etykieta.Services;
using MySqlConnector;
using Xunit;

// Testy dzielą bazę i folder ustawień, więc nie biegną równolegle
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Etykieta.Tests
{
    /// <summary>
    /// Baza testowa z .ci/run (127.0.0.1:3306, etykieta/etykieta) i ustawienia w folderze tymczasowym.
    /// </summary>
    internal static class Baza
    {
        public const string Haslo = "etykieta";
        private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "etykieta-testy");

        // Folder ustawień SettingsService w testach
        public static string FolderUstawien => Path.Combine(ConfigHome, "Etykieta");

        static Baza()
        {
            // Mono bierze ApplicationData z XDG_CONFIG_HOME: ustawienia testów nie trafiają do ~/.config
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        public static AppSettings Ustawienia() =>
            new AppSettings { MySqlServer = "127.0.0.1", MySqlDatabase = "etykieta", MySqlUser = "etykieta" };

        public static SettingsService NoweUstawienia() => new SettingsService();

        // Tak jak program: hasło zapisane przez SettingsService, potem Configure(settings, settingsService)
        public static MySqlDatabaseService Polacz(SettingsService settingsService = null)
        {
            settingsService ??= NoweUstawienia();
            settingsService.SaveMySqlPassword(Haslo);
            var db = new MySqlDatabaseService();
            db.Configure(Ustawienia(), settingsService);
            return db;
        }

        // Polecenie SQL testu; wartości jako parametry @p0, @p1, ...
        public static object Wykonaj(MySqlDatabaseService db, string sql, params object[] wartosci)
        {
            using var conn = new MySqlConnection(db.ConnectionString);
            using var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < wartosci.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, wartosci[i]);
            conn.Open();
            return cmd.ExecuteScalar();
        }

        public static void Czekaj(Func<bool> warunek)
        {
            var koniec = DateTime.UtcNow.AddSeconds(15);
            while (!warunek())
            {
                Assert.True(DateTime.UtcNow < koniec, "Przekroczono czas oczekiwania");
                Thread.Sleep(50);
            }
        }
    }
}
