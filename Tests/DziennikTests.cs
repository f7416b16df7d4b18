/*
 * Tests MySqlEventLogger wired the same way as at program start. Connections come from the
 * service's connection string, and AttachLogger lets SettingsService write its own events. The
 * constructor clears the log table. Each test then polls the row count with Baza.Czekaj, because
 * rows reach the table only some time after Log returns. Dispose releases the logger after every
 * test.
 */
using System;
using System.Linq;
using Etykieta.Infrastructure;
using Etykieta.Services;
using MySqlConnector;
using Xunit;

namespace Etykieta.Tests
{
    public class DziennikTests : IDisposable
    {
        private readonly SettingsService _ustawienia = Baza.NoweUstawienia();
        private readonly MySqlDatabaseService _db;
        private readonly MySqlEventLogger _log;

        public DziennikTests()
        {
            // Tak jak przy starcie programu
            _db = Baza.Polacz(_ustawienia);
            _log = new MySqlEventLogger(() => new MySqlConnection(_db.ConnectionString));
            _ustawienia.AttachLogger(_log);
            Baza.Wykonaj(_db, "DELETE FROM app_event_log");
        }

        public void Dispose() => _log.Dispose();

        private long Liczba() => Convert.ToInt64(Baza.Wykonaj(_db, "SELECT COUNT(*) FROM app_event_log"));

        [Fact]
        public void Log_ZapisujeWKolejnosci_FiltryTabeli()
        {
            _log.Log("INFO", "PRINT", "TcpPrint", "wysłano", new { ip = "127.0.0.1" }, clientId: 7, success: true, elapsedMs: 12);
            _log.Log("ERROR", "PRINT", "SerialPrintError", "port zajęty", success: false, errorCode: "IOException");
            // Saving the password through the attached SettingsService adds the third row, with
            // source SETTINGS and event PasswordSaved.
            _ustawienia.SaveMySqlPassword(Baza.Haslo); // SETTINGS / PasswordSaved przez AttachLogger
            Baza.Czekaj(() => Liczba() == 3);

            var wszystkie = _log.LoadLogsTableAsync().Result;
            // The table read returns the newest rows first, the reverse of the order they were
            // logged.
            Assert.Equal(new[] { "PasswordSaved", "SerialPrintError", "TcpPrint" }, wszystkie.Select(e => e.EventName));
            var tcp = wszystkie[2];
            Assert.Equal((true, 12, "wysłano"), (tcp.Success, tcp.ElapsedMs, tcp.Message));
            Assert.Equal(false, wszystkie[1].Success);
            // Fields not passed to Log stay null rather than becoming false or 0.
            Assert.Null(wszystkie[0].Success);
            Assert.Null(wszystkie[0].ElapsedMs);

            Assert.Equal("SerialPrintError", _log.LoadLogsTableAsync(level: "ERROR").Result.Single().EventName);
            // The level "all" turns the level filter off, so only the source filter applies.
            Assert.Equal("PasswordSaved", _log.LoadLogsTableAsync(level: "all", source: "SETTINGS").Result.Single().EventName);
            // Search also matches the error code: "IOExc" finds only the row whose ErrorCode is
            // IOException.
            Assert.Equal("SerialPrintError", _log.LoadLogsTableAsync(search: "IOExc").Result.Single().EventName);
            Assert.Equal(2, _log.LoadLogsTableAsync(source: "PRINT", search: "Print").Result.Count);
            Assert.Single(_log.LoadLogsTableAsync(limit: 1).Result);

            string tekst = _log.LoadLogsAsync().Result;
            // The text export lists entries oldest first, the opposite of the table read.
            Assert.True(tekst.IndexOf("INFO | PRINT | TcpPrint") < tekst.IndexOf("ERROR | PRINT | SerialPrintError"));
            Assert.Contains("Client  : 7,", tekst);
            Assert.Contains("Details : {\"ip\":\"127.0.0.1\"}", tekst);
        }

        [Fact]
        public void NewRequestScope_WymuszoneIdTrafiaDoWiersza()
        {
            // A given id becomes CurrentRequestId and is written to later rows. Calling without an
            // argument replaces it with a different id.
            _log.NewRequestScope("zadanie-42");
            Assert.Equal("zadanie-42", _log.CurrentRequestId);
            _log.Log("INFO", "UI", "Druk");
            _log.NewRequestScope();
            _log.Log("INFO", "UI", "Druk2");
            Baza.Czekaj(() => Liczba() == 2);

            var wpisy = _log.LoadLogsTableAsync().Result;
            Assert.Equal("zadanie-42", wpisy.Single(e => e.EventName == "Druk").RequestId);
            Assert.NotEqual("zadanie-42", wpisy.Single(e => e.EventName == "Druk2").RequestId);
        }

        [Fact]
        public void RotateAsync_UsuwaNajstarszePonadLimit()
        {
            for (int i = 1; i <= 5; i++)
                _log.Log("INFO", "TEST", "E" + i);
            Baza.Czekaj(() => Liczba() == 5);
            // A row dated 40 days back is inserted directly so that the age limit has something to
            // remove.
            Baza.Wykonaj(_db, "INSERT INTO app_event_log (ts, level, source, event_name) VALUES (NOW() - INTERVAL 40 DAY, 'INFO', 'TEST', 'Stary')");

            // The six rows lose Stary because it is older than keepDays 30. They then lose E1 and
            // E2 as the oldest rows beyond hardLimit 3, so three deletions leave E5, E4 and E3.
            Assert.Equal(3, _log.RotateAsync(keepDays: 30, hardLimit: 3).Result);
            Assert.Equal(new[] { "E5", "E4", "E3" }, _log.LoadLogsTableAsync().Result.Select(e => e.EventName));
        }
    }
}
