/*
 * Integration tests of MySqlDatabaseService against the shared test database. Each test seeds rows
 * with raw SQL through Baza.Wykonaj or with the service's own insert methods, then checks what the
 * read methods map back. Label templates and data sets come from the helpers, so data-set reads
 * can be checked against the template fields returned with them. Tests that only need their own
 * client's rows use a random client number. Tests on klient, label_presets and the version and
 * settings tables empty those tables first.
 */
using System;
using System.Linq;
using Etykieta.Models;
using Etykieta.Services;
using Xunit;

namespace Etykieta.Tests
{
    public class BazaTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own service with the
        /// password already saved. These tests query without calling TryOpen, so Configure alone
        /// gives the service a usable ConnectionString.
        /// </summary>
        private readonly MySqlDatabaseService _db = Baza.Polacz();

        /// <summary>
        /// The second image is null on purpose, so the reads can show how a missing image comes
        /// back. The method returns the new template id.
        /// </summary>
        private int NowySzablon(string nazwa = "Szablon") => _db.InsertZestawEtykieta(new ZestawEtykieta
        {
            Nazwa = nazwa, Ustawienia = "<xml/>", UstawieniaE = "{}", ZplCode = "^XA^XZ", Uwagi = "uw",
            Images = new[] { "img1", null, "img3" }
        });

        private int NowyZestaw(int klient, int szablon, string plu, string nazwa)
        {
            var zd = new ZestawDanych
            {
                NumerKlienta = klient, PLU = plu, Kod = "590", Nazwa = nazwa, ZestawEtykietaId = szablon,
                DataDoDni = 14, Utworzono = new DateTime(2026, 1, 2, 3, 4, 5)
            };
            // Only slots 0 and 14 are filled. The read test expects an untouched slot to come back
            // as an empty string, and slot 14 to be stored.
            zd.Txt[0] = "linia 1";
            zd.Txt[14] = "linia 15";
            return _db.InsertZestawDanych(zd);
        }

        [Fact]
        public void TryOpen_ZapisanymHaslem_CzytaWersjeIUklad()
        {
            // Both tables are emptied first so each holds exactly one row for GetWersjaBazy and
            // GetLayout_pomoc to return.
            Baza.Wykonaj(_db, "DELETE FROM WersjaBazy; INSERT INTO WersjaBazy (Numer) VALUES (@p0)", "1.7");
            Baza.Wykonaj(_db, "DELETE FROM ustawienia; INSERT INTO ustawienia (Layout_pomoc) VALUES (@p0)", "<Layout/>");

            Assert.True(_db.TryOpen(out string error), error);
            // On success the error out-parameter must be null, not an empty string.
            Assert.Null(error);
            // Hasło idzie połączeniem szyfrowanym (serwer z .ci/run ma TLS)
            Assert.NotEqual("", Baza.Wykonaj(_db, "SELECT VARIABLE_VALUE FROM information_schema.SESSION_STATUS WHERE VARIABLE_NAME = 'Ssl_cipher'"));
            Assert.Equal("1.7", _db.GetWersjaBazy());
            Assert.Equal("<Layout/>", _db.GetLayout_pomoc());
        }

        [Fact]
        public void TryOpen_ZlymHaslem_ZwracaBlad()
        {
            var ss = Baza.NoweUstawienia();
            ss.SaveMySqlPassword("złe");
            var db = new MySqlDatabaseService();
            db.Configure(Baza.Ustawienia(), ss);

            // A wrong saved password must make TryOpen return false with the server's "Access
            // denied" text, rather than throw.
            Assert.False(db.TryOpen(out string error));
            Assert.Contains("Access denied", error);
        }

        [Fact]
        public void GetClients_ListaIDataGrid()
        {
            Baza.Wykonaj(_db, "DELETE FROM klient");
            Baza.Wykonaj(_db, "INSERT INTO klient (numer_klienta, zestaw_etykieta, nazwa, Uwagi) VALUES (@p0, @p1, @p2, @p3)", 10, 3, "Alfa", "a");
            Baza.Wykonaj(_db, "INSERT INTO klient (numer_klienta, zestaw_etykieta, nazwa, Uwagi) VALUES (@p0, @p1, @p2, @p3)", 20, 4, "Beta", null);

            // The rows are sorted here, so the asserts do not depend on the order GetClients
            // returns.
            var lista = _db.GetClients().OrderBy(c => c.NumerKlienta).ToList();
            Assert.Equal(new[] { 10, 20 }, lista.Select(c => c.NumerKlienta));
            Assert.Equal(new[] { 3, 4 }, lista.Select(c => c.ZestawEtykieta));
            Assert.Equal("Alfa", lista[0].Nazwa);
            Assert.Null(lista[1].Uwagi);

            // The DataGrid variant must also carry the Utworzono and Zmodyfikowano columns, which
            // the Client model has no properties for.
            var dt = _db.GetClients_e_DataGrid();
            Assert.Equal(2, dt.Rows.Count);
            Assert.True(dt.Columns.Contains("Utworzono") && dt.Columns.Contains("Zmodyfikowano"));
        }

        [Fact]
        public void ZestawDanych_InsertOdczytZSzablonemIUpdate()
        {
            int szablon = NowySzablon("Etykieta 60x40");
            int id = NowyZestaw(501, szablon, "123", "Ser");
            Assert.True(id > 0);

            var zd = _db.GetZestawDanych(id);
            Assert.Equal(id, zd.Id);
            Assert.Equal(("123", "590", "Ser", 14), (zd.PLU, zd.Kod, zd.Nazwa, zd.DataDoDni));
            Assert.Equal("linia 1", zd.Txt[0]);
            Assert.Equal("", zd.Txt[1]);
            Assert.Equal("linia 15", zd.Txt[14]);
            Assert.Equal(("Etykieta 60x40", "^XA^XZ", "<xml/>", "{}"), (zd.EtykietaNazwa, zd.ZplCode, zd.Ustawienia, zd.UstawieniaE));
            // A null image written on insert also reads back as an empty string.
            Assert.Equal(new[] { "img1", "", "img3" }, zd.Images.Take(3));
            // A freshly inserted set has no Modyfikowano value.
            Assert.Null(zd.Modyfikowano);

            zd.Txt[1] = "nowa";
            zd.Kod = "777";
            zd.DataDoDni = 30;
            zd.PLU = "999";
            zd.Nazwa = "Inna";
            // The update is expected to store Txt, Kod and DataDoDni but keep PLU and Nazwa. The
            // next read checks this: PLU stays 123 and Nazwa stays Ser.
            _db.UpdateZestawDanych(zd);

            var po = _db.GetZestawDanych(id);
            Assert.Equal(("nowa", "777", 30), (po.Txt[1], po.Kod, po.DataDoDni));
            Assert.Equal(("123", "Ser"), (po.PLU, po.Nazwa));
            // An unknown id yields null rather than an exception.
            Assert.Null(_db.GetZestawDanych(-1));
        }

        [Fact]
        public void GetZestawyDanych_TylkoWierszeKlienta()
        {
            int szablon = NowySzablon();
            // This test does not clear the table. A random client number from 100000 to 899999
            // keeps its rows apart from sets written by other tests or runs.
            int klient = new Random().Next(100000, 900000);
            int a = NowyZestaw(klient, szablon, "1", "A");
            int b = NowyZestaw(klient, szablon, "2", "B");
            NowyZestaw(klient + 1, szablon, "3", "C");

            var dt = _db.GetZestawyDanych(klient);
            Assert.Equal(new[] { a, b }, dt.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r["id"])).OrderBy(x => x));
            // The two table reads differ in the spelling of the third column, Nazwa versus nazwa,
            // and the test pins both spellings.
            Assert.Equal("Nazwa", dt.Columns[2].ColumnName);

            var dtE = _db.GetZestawyDanychE(klient);
            Assert.Equal(2, dtE.Rows.Count);
            Assert.Equal("nazwa", dtE.Columns[2].ColumnName);
        }

        [Fact]
        public void SprawdzDuplikaty_PluINazwaOsobno_PrzycinaWejscie()
        {
            int klient = new Random().Next(100000, 900000);
            NowyZestaw(klient, NowySzablon(), "555", "Szynka");

            // PLU and name are checked separately. The input is trimmed, so " 555 " matches the
            // stored 555 while "Inna" matches nothing.
            var d = _db.SprawdzDuplikatyPluINazwa(klient, " 555 ", "Inna");
            Assert.True(d.PluIstnieje);
            Assert.False(d.NazwaIstnieje);

            // Trailing spaces in the name are trimmed the same way, so "Szynka  " finds Szynka.
            d = _db.SprawdzDuplikatyPluINazwa(klient, "556", "Szynka  ");
            Assert.False(d.PluIstnieje);
            Assert.True(d.NazwaIstnieje);

            // Duplicates count only within the same client number.
            d = _db.SprawdzDuplikatyPluINazwa(klient + 1, "555", "Szynka");
            Assert.False(d.PluIstnieje || d.NazwaIstnieje);
        }

        [Fact]
        public void ZestawEtykieta_InsertOdczytZplIGrafika()
        {
            int id = NowySzablon("Nowy");

            var ze = _db.GetZestawEtykieta(id);
            Assert.Equal(("Nowy", "<xml/>", "{}", "^XA^XZ", "uw"), (ze.Nazwa, ze.Ustawienia, ze.UstawieniaE, ze.ZplCode, ze.Uwagi));
            // Images always has eleven entries, one per Images_1..Images_11 column, and unset
            // entries read back as empty strings.
            Assert.Equal(new[] { "img1", "", "img3", "", "", "", "", "", "", "", "" }, ze.Images);
            Assert.Contains(_db.GetEtykieta().Rows.Cast<System.Data.DataRow>(), r => Convert.ToInt32(r["id"]) == id);

            ze.ZplCode = "^XA^FDnowy^FS^XZ";
            _db.UpdateZpl_codeEtykieta(ze);
            // The column is named as text. Images_11 corresponds to index 10 of the Images array.
            _db.UpdateZestawEtykietaImages(id, "Images_11", "base64");

            ze = _db.GetZestawEtykieta(id);
            Assert.Equal("^XA^FDnowy^FS^XZ", ze.ZplCode);
            Assert.Equal("base64", ze.Images[10]);
            Assert.Null(_db.GetZestawEtykieta(-1));
        }

        [Fact]
        public void UpdateZestawEtykietaImages_ZlaNazwaKolumny_PrzedPolaczeniem()
        {
            var bezPolaczenia = new MySqlDatabaseService();
            // A name that is not a plain image column, here one carrying extra SQL, or a null
            // name, must throw ArgumentException. The service was never configured, so this check
            // has to happen before any connection is tried.
            Assert.Throws<ArgumentException>(() => bezPolaczenia.UpdateZestawEtykietaImages(1, "Images_1` = 'x', nazwa", "x"));
            Assert.Throws<ArgumentException>(() => bezPolaczenia.UpdateZestawEtykietaImages(1, null, "x"));
        }

        [Fact]
        public void LabelPresets_TylkoAktywneWedlugNazwy()
        {
            Baza.Wykonaj(_db, "DELETE FROM label_presets");
            const string sql = "INSERT INTO label_presets (nazwa, szerokosc_mm, wysokosc_mm, dpi, predkosc_ips, is_active) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
            Baza.Wykonaj(_db, sql, "Zeta", 100, 150, 203, 4, 1);
            Baza.Wykonaj(_db, sql, "Alfa", 60, 40, 300, 6, 1);
            Baza.Wykonaj(_db, sql, "Beta", 50, 30, 203, 4, 0);

            var lista = _db.GetLabelPresetsList();
            // Only is_active = 1 rows come back, ordered by name. Beta is inactive, and Alfa sorts
            // before Zeta even though Zeta was inserted first.
            Assert.Equal(new[] { "Alfa", "Zeta" }, lista.Select(p => p.Nazwa));
            Assert.Equal((60, 40, 300, 6), (lista[0].SzerokoscMm, lista[0].WysokoscMm, lista[0].Dpi, lista[0].PredkoscIps));

            var dt = _db.GetLabelPresets();
            Assert.Equal(new[] { "Alfa", "Zeta" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["nazwa"]));
        }
    }
}
