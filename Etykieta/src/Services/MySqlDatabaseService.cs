/*
 * Reads and writes the label application's MySQL data: clients, label sets (zestaw_etykieta), data
 * sets (zestawy_danych), label presets, and the schema version and help-layout settings. A
 * Configure overload must run first, because every other method builds a fresh MySqlConnection
 * from the stored connection string. Each method opens its own connection, runs one command and
 * disposes both before returning, so no connection or transaction is shared between calls. Reads
 * either map rows onto model objects or load them into a DataTable. The two inserts return the new
 * row id from LAST_INSERT_ID in the same batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Etykieta.Models;
using MySqlConnector;

namespace Etykieta.Services
{
    /// <summary>
    /// The only state is the settings object and the connection string built from it; no connection
    /// stays open between calls.
    /// </summary>
    internal class MySqlDatabaseService : IDatabaseService
    {
        /// <summary>
        /// Holds null until a Configure overload has run; GetLabelPresetsList reads this property
        /// rather than the field, so both paths see the same string.
        /// </summary>
        public string ConnectionString => _connStr;

        // --- Konfiguracja połączenia ---
        private AppSettings _s;
        /// <summary>
        /// Replaced in full by each Configure call, so only calls made afterwards pick up new
        /// settings.
        /// </summary>
        private string _connStr;

        /// <summary>
        /// This overload sends the stored password and, like the one-argument overload (which sends
        /// no password), prefers SSL. The port is always 3306 whatever the settings hold.
        /// </summary>
        public void Configure(AppSettings s, ISettingsService settings)
        {
            _s = s ?? throw new ArgumentNullException(nameof(s));
            var savedPass = settings?.LoadMySqlPassword();

            var pwd = savedPass ?? "";

            var b = new MySqlConnectionStringBuilder
            {
                Server = _s.MySqlServer,
                Database = _s.MySqlDatabase,
                UserID = _s.MySqlUser,
                Password = pwd,
                Port = 3306u,
                SslMode = MySqlSslMode.Preferred
            };

            _connStr = b.ConnectionString;
        }

        /// <summary>
        /// Rebuilds the whole string, so calling this after the two-argument overload drops the
        /// stored password.
        /// </summary>
        public void Configure(AppSettings s)
        {
            _s = s ?? throw new ArgumentNullException(nameof(s));
            var b = new MySqlConnectionStringBuilder
            {
                Server = _s.MySqlServer,
                Database = _s.MySqlDatabase,
                UserID = _s.MySqlUser,
                Port = 3306u,
                SslMode = MySqlSslMode.Preferred
            };
            _connStr = b.ConnectionString;
        }

        /// <summary>
        /// Opens a connection and closes it at once as a connectivity test; any exception,
        /// including a bad connection string, becomes the error message and false instead of
        /// propagating.
        /// </summary>
        public bool TryOpen(out string error)
        {
            try
            {
                using var conn = new MySqlConnection(_connStr);
                conn.Open();
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// ExecuteScalar gives null when the table has no rows, so this returns null then; a NULL
        /// Numer comes back as DBNull, whose ToString is an empty string. With no ORDER BY, the row
        /// read is unspecified if several exist.
        /// </summary>
        public string GetWersjaBazy()
        {
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand("SELECT Numer FROM WersjaBazy LIMIT 1", conn);
            conn.Open();
            var result = cmd.ExecuteScalar();
            return result?.ToString();
        }

        /// <summary>
        /// Follows the same pattern as GetWersjaBazy: null for an empty ustawienia table, and an
        /// unspecified row when there are several.
        /// </summary>
        public string GetLayout_pomoc()
        {
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand("SELECT Layout_pomoc FROM ustawienia LIMIT 1", conn);
            conn.Open();
            var result = cmd.ExecuteScalar();
            return result?.ToString();
        }

        public List<Client> GetClients()
        {
            var list = new List<Client>();
            const string sql = "SELECT id, numer_klienta, zestaw_etykieta, nazwa, Uwagi FROM klient";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // GetInt32 throws on a NULL in id, numer_klienta or zestaw_etykieta, while `as
                // string` turns a NULL nazwa or Uwagi into null.
                list.Add(new Client
                {
                    Id = rdr.GetInt32("id"),
                    NumerKlienta = rdr.GetInt32("numer_klienta"),
                    ZestawEtykieta = rdr.GetInt32("zestaw_etykieta"),
                    Nazwa = rdr["nazwa"] as string,
                    Uwagi = rdr["Uwagi"] as string
                });
            }
            return list;
        }

        /// <summary>
        /// The parameter restricts the rows to one client. This query and GetZestawyDanychE differ
        /// only in the casing of the nazwa column in the query text.
        /// </summary>
        public DataTable GetZestawyDanych(int numerKlienta)
        {
            const string sql = "SELECT id, PLU, Nazwa FROM zestawy_danych WHERE numer_klienta=@n";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@n", numerKlienta);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            // Load reads the reader to the end while the connection is still open; the using
            // declarations dispose the reader, command and connection only when the method
            // returns.
            var dt = new DataTable(); dt.Load(rdr); return dt;
        }

        public DataTable GetZestawyDanychE(int numerKlienta)
        {
            const string sql = "SELECT id, PLU, nazwa FROM zestawy_danych WHERE numer_klienta=@n";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@n", numerKlienta);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            var dt = new DataTable(); dt.Load(rdr); return dt;
        }

        public DataTable GetClients_e_DataGrid()
        {
            const string sql = "SELECT id, nazwa, Uwagi, Utworzono, Zmodyfikowano FROM klient ";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            var dt = new DataTable(); dt.Load(rdr); return dt;
        }

        // IDatabaseService: GetZestawEtykieta zwraca ZestawEtykieta
        public ZestawEtykieta GetZestawEtykieta(int id)
        {
            // Returns null when no label set has this id.
            const string sql = @"
SELECT id, nazwa, Ustawienia, Ustawienia_e, zpl_code,
       Images_1,Images_2,Images_3,Images_4,Images_5,Images_6,Images_7,Images_8,Images_9,Images_10,Images_11,
       Uwagi
FROM zestaw_etykieta
WHERE id=@id";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            if (!rdr.Read()) return null;

            var z = new ZestawEtykieta
            {
                Id = rdr.GetInt32("id"),
                Nazwa = rdr["nazwa"] as string,
                Ustawienia = rdr["Ustawienia"] as string,
                UstawieniaE = rdr["Ustawienia_e"] as string,
                ZplCode = rdr["zpl_code"] as string,
                Uwagi = rdr["Uwagi"] as string,
                Images = new string[11]
            };
            // Maps the 11 columns onto array indexes 0 to 10, so i = 0 reads Images_1 and i = 10
            // reads Images_11. A NULL image becomes an empty string, whereas the other text fields
            // above stay null.
            for (int i = 0; i < 11; i++)
            {
                var col = "Images_" + (i + 1);
                z.Images[i] = rdr[col] as string ?? string.Empty;
            }
            return z;
        }

        // Niektóre miejsca używają DataTable
        public DataTable GetEtykieta()
        {
            // Loads every label set with no filter, with the same columns as GetZestawEtykieta.
            const string sql = @"
SELECT id, nazwa, Ustawienia, Ustawienia_e, zpl_code,
       Images_1,Images_2,Images_3,Images_4,Images_5,Images_6,Images_7,Images_8,Images_9,Images_10,Images_11,
       Uwagi
FROM zestaw_etykieta";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            using var rdr = cmd.ExecuteReader();
            var dt = new DataTable(); dt.Load(rdr); return dt;
        }

        public DataTable GetLabelPresets()
        {
            // SELECT * means the DataTable's columns follow whatever the table holds. Only active
            // presets are returned, sorted by name.
            const string sql = @"SELECT * FROM label_presets WHERE is_active = 1 ORDER BY nazwa;";

            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();

            using var rdr = cmd.ExecuteReader();
            var dt = new DataTable();
            dt.Load(rdr);
            return dt;
        }

        /// <summary>
        /// GetString and GetInt32 throw if any of these six columns is NULL in an active row, so
        /// one bad row fails the whole list.
        /// </summary>
        public List<LabelPreset> GetLabelPresetsList()
        {
            var list = new List<LabelPreset>();

            using (var conn = new MySqlConnection(this.ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
        SELECT id, nazwa, szerokosc_mm, wysokosc_mm, dpi, predkosc_ips
        FROM label_presets
        WHERE is_active = 1
        ORDER BY nazwa;
    ";

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(new LabelPreset
                            {
                                Id = rdr.GetInt32("id"),
                                Nazwa = rdr.GetString("nazwa"),
                                SzerokoscMm = rdr.GetInt32("szerokosc_mm"),
                                WysokoscMm = rdr.GetInt32("wysokosc_mm"),
                                Dpi = rdr.GetInt32("dpi"),
                                PredkoscIps = rdr.GetInt32("predkosc_ips")
                            });
                        }
                    }
                }
            }

            return list;
        }

        public ZestawDanych GetZestawDanych(int id)
        {
            // The INNER JOIN means a data set whose zestaw_etykieta points to no label set also
            // yields null, exactly like a missing id. Label-set columns carry ze_ aliases so they
            // do not clash with the data set's own nazwa.
            const string sql = @"
SELECT
  zd.id, zd.numer_klienta, zd.PLU, zd.kod, zd.nazwa, zd.zestaw_etykieta,
  zd.txt_1, zd.txt_1_poz, zd.txt_2, zd.txt_3, zd.txt_4, zd.txt_5, zd.txt_6, zd.txt_7, zd.txt_8, zd.txt_9,
  zd.txt_10, zd.txt_11, zd.txt_12, zd.txt_13, zd.txt_14, zd.txt_15, zd.kod, zd.data_do,
  zd.do_druku, zd.utworzono, zd.modyfikowano,
  ze.nazwa AS ze_nazwa, ze.zpl_code AS ze_zpl_code,
  ze.Images_1, ze.Images_2, ze.Images_3, ze.Images_4, ze.Images_5, ze.Images_6,
  ze.Images_7, ze.Images_8, ze.Images_9, ze.Images_10, ze.Images_11,
  ze.Uwagi AS ze_uwagi, ze.Ustawienia AS ze_ustawienia, ze.Ustawienia_e AS ze_ustawienia_e
FROM zestawy_danych AS zd
INNER JOIN zestaw_etykieta AS ze ON zd.zestaw_etykieta = ze.id
WHERE zd.id = @id";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            conn.Open();
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // Convert.ToInt32 and Convert.ToDateTime throw InvalidCastException on a NULL data_do
            // or utworzono; only modyfikowano is checked for DBNull and kept as a nullable date.
            var item = new ZestawDanych
            {
                Id = r.GetInt32("id"),
                NumerKlienta = r.GetInt32("numer_klienta"),
                PLU = r["PLU"] as string,
                Kod = r["kod"] as string,
                Nazwa = r["nazwa"] as string,
                ZestawEtykietaId = r.GetInt32("zestaw_etykieta"),
                DataDoDni = Convert.ToInt32(r["data_do"]),
          
                Utworzono = Convert.ToDateTime(r["utworzono"]),
                Modyfikowano = r["modyfikowano"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["modyfikowano"]),
                EtykietaNazwa = r["ze_nazwa"] as string,
                ZplCode = r["ze_zpl_code"] as string,
                Ustawienia = r["ze_ustawienia"] as string,
                UstawieniaE = r["ze_ustawienia_e"] as string,
                EtykietaUwagi = r["ze_uwagi"] as string
            };
            // Writes into item.Txt and item.Images instead of creating them, so the model must
            // supply non-null arrays of at least 15 and 11 slots. NULL text columns become empty
            // strings.
            for (int i = 0; i < 15; i++) item.Txt[i] = r["txt_" + (i + 1)] as string ?? string.Empty;
            // Unlike txt_1 to txt_15, a NULL position stays null.
            item.Txt1Poz = r["txt_1_poz"] as string;
            for (int i = 0; i < 11; i++)
            {
                var col = "Images_" + (i + 1);
                item.Images[i] = r[col] as string ?? string.Empty;
            }
            return item;
        }

        public int InsertZestawDanych(ZestawDanych zd)
        {
            // do_druku is always set to 1 on insert. LAST_INSERT_ID runs on the same connection,
            // so it returns the id of this insert, and ExecuteScalar reads it from the SELECT
            // because the INSERT produces no result set.
            const string sql = @"
INSERT INTO zestawy_danych
(numer_klienta, plu, kod, nazwa, zestaw_etykieta,
 txt_1, txt_2, txt_3, txt_4, txt_5, txt_6, txt_7, txt_8, txt_9, txt_10, txt_11, txt_12, txt_13, txt_14, txt_15,
 data_do, utworzono, do_druku)
VALUES
(@numer_klienta, @plu, @kod, @nazwa, @zestaw_etykieta,
 @t1,@t2,@t3,@t4,@t5,@t6,@t7,@t8,@t9,@t10,@t11,@t12,@t13,@t14,@t15,
 @data_do, @utworzono, 1);
SELECT LAST_INSERT_ID();";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            cmd.Parameters.AddWithValue("@numer_klienta", zd.NumerKlienta);
            cmd.Parameters.AddWithValue("@plu", zd.PLU);
            cmd.Parameters.AddWithValue("@kod", zd.Kod);
            cmd.Parameters.AddWithValue("@nazwa", zd.Nazwa);
            cmd.Parameters.AddWithValue("@zestaw_etykieta", zd.ZestawEtykietaId);
            // Null text slots are stored as empty strings, which matches the read side, where NULL
            // becomes "".
            for (int i = 0; i < 15; i++) cmd.Parameters.AddWithValue("@t" + (i + 1), zd.Txt[i] ?? "");
            cmd.Parameters.AddWithValue("@data_do", zd.DataDoDni);
            cmd.Parameters.AddWithValue("@utworzono", zd.Utworzono);
            // LAST_INSERT_ID is converted to int, so an id above int.MaxValue would throw
            // OverflowException.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void UpdateZestawDanych(ZestawDanych zd)
        {
            // Only the fifteen texts, kod and data_do change; name, PLU, client and label set are
            // left as stored. An unknown id updates nothing and reports nothing, because the
            // affected-row count is discarded.
            const string sql = @"
UPDATE zestawy_danych SET
    txt_1=@t1, txt_2=@t2, txt_3=@t3, txt_4=@t4, txt_5=@t5,
    txt_6=@t6, txt_7=@t7, txt_8=@t8, txt_9=@t9, txt_10=@t10,
    txt_11=@t11, txt_12=@t12, txt_13=@t13, txt_14=@t14, txt_15=@t15,
    kod=@kod, data_do=@data_do
WHERE id=@id";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            for (int i = 0; i < 15; i++)
                cmd.Parameters.AddWithValue("@t" + (i + 1), zd.Txt[i] ?? "");
            cmd.Parameters.AddWithValue("@kod", zd.Kod);
            cmd.Parameters.AddWithValue("@data_do", zd.DataDoDni);
            cmd.Parameters.AddWithValue("@id", zd.Id);
            cmd.ExecuteNonQuery();
        }

        public void UpdateZpl_codeEtykieta(ZestawEtykieta ze)
        {
            // Writes only zpl_code. As with UpdateZestawDanych, a missing id passes silently.
            const string sql = "UPDATE zestaw_etykieta SET zpl_code = @zpl_code WHERE id = @id ";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            conn.Open();
            cmd.Parameters.AddWithValue("@zpl_code", ze.ZplCode);
            cmd.Parameters.AddWithValue("@id", ze.Id);
            cmd.ExecuteNonQuery();
        }

        public void UpdateZestawEtykietaImages(int id, string columnName, string imageBase)
        {
            // A column name cannot be sent as a parameter, so it is inserted into the SQL text and
            // first restricted to letters, digits and underscores. For example, "Images_3" passes,
            // while "Images 3" or a name containing a backtick throws ArgumentException. Any
            // column name of that shape is accepted, not only the Images columns.
            if (columnName == null || !Regex.IsMatch(columnName, "^[A-Za-z0-9_]+$"))
                throw new ArgumentException("Nieprawidłowa nazwa kolumny.", nameof(columnName));
            string sql = $"UPDATE zestaw_etykieta SET `{columnName}` = @Images_base WHERE zestaw_etykieta.id = @id";
            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Images_base", imageBase);
            cmd.Parameters.AddWithValue("@id", id);
            conn.Open();
            cmd.ExecuteNonQuery();
        }

        public int InsertZestawEtykieta(ZestawEtykieta ze)
        {
            const string sql = @"
INSERT INTO `zestaw_etykieta`
(`nazwa`, `Ustawienia`, `Ustawienia_e`, `zpl_code`,
 `Images_1`, `Images_2`, `Images_3`, `Images_4`, `Images_5`, `Images_6`,
 `Images_7`, `Images_8`, `Images_9`, `Images_10`, `Images_11`,
 `Uwagi`, `Utworzono`)
VALUES
(@nazwa, @ustawienia, @ustawienia_e, @zpl_code,
 @img1, @img2, @img3, @img4, @img5, @img6,
 @img7, @img8, @img9, @img10, @img11,
 @uwagi , @Utworzono);
SELECT LAST_INSERT_ID();";

            using var conn = new MySqlConnection(_connStr);
            using var cmd = new MySqlCommand(sql, conn);

            // Nazwa, Ustawienia, Ustawienia_e, Zpl_code, Uwagi - string
            cmd.Parameters.AddWithValue("@nazwa", (object)ze.Nazwa ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ustawienia", (object)ze.Ustawienia ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ustawienia_e", (object)ze.UstawieniaE ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@zpl_code", (object)ze.ZplCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uwagi", (object)ze.Uwagi ?? DBNull.Value);
            // Utworzono -> DateTime 
            cmd.Parameters.AddWithValue("@Utworzono", DateTime.Now);
            // Images_1..11 
            for (int i = 0; i < 11; i++)
            {
                var paramName = "@img" + (i + 1);
                // A null array, an array that is too short, or a null entry all store SQL NULL.
                // For example, an array of length 3 fills img1 to img3 and leaves img4 to img11
                // NULL. Reading back with GetZestawEtykieta turns those NULLs into empty strings.
                object val = (ze.Images != null && i < ze.Images.Length && ze.Images[i] != null)
                    ? ze.Images[i]
                    : (object)DBNull.Value;
                cmd.Parameters.AddWithValue(paramName, val);
            }

            // The connection is opened only after all parameters are bound, which keeps it open
            // for the shortest time.
            conn.Open();
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public DuplikatyZestawu SprawdzDuplikatyPluINazwa(int numerKlienta, string plu, string nazwa)
        {
            // Null is treated as an empty string and surrounding spaces are removed, so "  123 "
            // is checked as "123", and a null PLU checks whether an empty PLU exists for that
            // client.
            plu = (plu ?? string.Empty).Trim();
            nazwa = (nazwa ?? string.Empty).Trim();

            using (var conn = new MySqlConnection(_connStr))
            {
                conn.Open();
                // Both EXISTS checks run in one round trip and each yields 0 or 1, so one call
                // reports a PLU clash and a name clash separately within the same client.
                using (var cmd = new MySqlCommand(@"
SELECT
  EXISTS(
    SELECT 1 FROM zestawy_danych
    WHERE numer_klienta = @NumerKlienta AND PLU = @PLU
  ) AS PluIstnieje,
  EXISTS(
    SELECT 1 FROM zestawy_danych
    WHERE numer_klienta = @NumerKlienta AND Nazwa = @Nazwa
  ) AS NazwaIstnieje;", conn))
                {
                    cmd.Parameters.AddWithValue("@NumerKlienta", numerKlienta);
                    cmd.Parameters.AddWithValue("@PLU", plu);
                    cmd.Parameters.AddWithValue("@Nazwa", nazwa);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        // A SELECT of two EXISTS expressions always returns one row; this branch
                        // only guards against an empty result and reports no duplicates.
                        if (!rdr.Read())
                            return new DuplikatyZestawu { PluIstnieje = false, NazwaIstnieje = false };

                        // Converting through Int64 accepts whichever integer type the driver
                        // returns for the EXISTS value before comparing it with 1.
                        bool pluIst = Convert.ToInt64(rdr["PluIstnieje"]) == 1L;
                        bool nazIst = Convert.ToInt64(rdr["NazwaIstnieje"]) == 1L;
                        return new DuplikatyZestawu { PluIstnieje = pluIst, NazwaIstnieje = nazIst };
                    }
                }
            }
        }
    }
}
