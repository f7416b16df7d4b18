/*
 * Tests SettingsService storage in the temporary folder from Baza. settings.json must keep every
 * AppSettings property, and settings.sec must not hold the password as plain text.
 */
using System.IO;
using System.Text.Json;
using Etykieta;
using Xunit;

namespace Etykieta.Tests
{
    public class UstawieniaTests
    {
        [Fact]
        public void Save_ZapisujeSettingsJson()
        {
            var ss = Baza.NoweUstawienia();
            var s = new AppSettings
            {
                MySqlServer = "127.0.0.1", MySqlDatabase = "etykieta", MySqlUser = "jan",
                PortName = "COM3", BaudRate = 19200, DataBits = 7, Parity = "Even", StopBits = "Two"
            };

            ss.Save(s);

            var zapisane = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(Baza.FolderUstawien, "settings.json")));
            // Serialising both objects again compares all eight properties in one assert.
            Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(zapisane));
        }

        [Fact]
        public void Haslo_SzyfrowaneWSettingsSec_BrakPlikuDajePusty()
        {
            var ss = Baza.NoweUstawienia();
            ss.SaveMySqlPassword("tajne-hasło");

            byte[] plik = File.ReadAllBytes(Path.Combine(Baza.FolderUstawien, "settings.sec"));
            Assert.DoesNotContain("tajne", System.Text.Encoding.UTF8.GetString(plik));
            // A new SettingsService reads the same password back, so reading it needs nothing held
            // by the instance that saved it.
            Assert.Equal("tajne-hasło", Baza.NoweUstawienia().LoadMySqlPassword());

            File.Delete(Path.Combine(Baza.FolderUstawien, "settings.sec"));
            // Without settings.sec the password is an empty string rather than an exception.
            Assert.Equal("", ss.LoadMySqlPassword());
        }
    }
}
