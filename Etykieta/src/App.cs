using System;
using System.Windows;
using Etykieta.Infrastructure;
using Etykieta.Services;
using MySqlConnector;

namespace Etykieta
{
    /// <summary>
    /// Start programu: ustawienia, połączenie z bazą MariaDB, dziennik zdarzeń i okno główne.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // Ustawienia z settings.json, hasło z settings.sec
            var settingsService = new SettingsService();
            AppSettings settings = settingsService.Load();

            var db = new MySqlDatabaseService();
            db.Configure(settings, settingsService);

            if (!db.TryOpen(out string error))
            {
                MessageBox.Show("Nie można połączyć się z bazą danych:\n" + error, "Etykieta",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Logger zamykany po zakończeniu programu
            using var log = new MySqlEventLogger(() => new MySqlConnection(db.ConnectionString));
            settingsService.AttachLogger(log);

            // Rotacja dziennika raz przy starcie (w tle, błędy zwraca jako 0)
            _ = log.RotateAsync();

            var app = new App();
            app.Run(new MainWindow());
        }
    }
}
