using System.Collections.Generic;
using System.Data;
using Etykieta;
using Etykieta.Models;

namespace Etykieta.Services
{
    /// <summary>
    /// Access to the MariaDB tables for clients, data sets, labels and presets.
    /// </summary>
    public interface IDatabaseService
    {
        // Konfigurowanie połączenia do bazy MariaDB
        void Configure(AppSettings s, ISettingsService settings);
        /// <summary>
        /// Overloads: one takes the ISettingsService as well as the settings.
        /// </summary>
        void Configure(AppSettings s);

        // Próba otwarcia połączenia. Jeżeli nie uda się - error zawiera treść błędu.
        bool TryOpen(out string error);



        // Pobranie wersji bazy danych MariaDB (np. „11.8.1-MariaDB”)
        string GetWersjaBazy();
        /// <summary>
        /// Returns the layout text as a string.
        /// </summary>
        string GetLayout_pomoc();


        // Pobranie listy klientów
        List<Client> GetClients();


        // Pozyskanie listy zestawów dla wybranego klienta
        DataTable GetZestawyDanych(int numerKlienta);
        /// <summary>
        /// A variant of GetZestawyDanych, keyed by the same client number.
        /// </summary>
        DataTable GetZestawyDanychE(int numerKlienta);


        // Pozyskanie listy klientów do DataGrid

        DataTable GetClients_e_DataGrid();


        // Pobranie zestawu do edycji (na podstawie ID z ComboBoxa)
        ZestawEtykieta GetZestawEtykieta(int id);

        // Pobranie tabeli etykiet
        DataTable GetEtykieta();

        // Pobranie zestawu do edycji (na podstawie ID z ComboBoxa)
        ZestawDanych GetZestawDanych(int id);

        // Zwraca, czy PLU i nazwa są już użyte u klienta
        DuplikatyZestawu SprawdzDuplikatyPluINazwa(int numerKlienta, string plu, string nazwa);

        // Insert do `zestawy_danych`
        int InsertZestawDanych(ZestawDanych zd);


        // Update do `zestawy_danych`
        void UpdateZestawDanych(ZestawDanych zd);

        // Update do `zestaw_etykieta`
        void UpdateZpl_codeEtykieta(ZestawEtykieta ze);

        // Update do `zestaw_etykieta` jednej z kolumn Images_1..Images_11
        void UpdateZestawEtykietaImages(int id, string columnName, string imageBase);

        // Insert do `zestaw_etykieta`
        int InsertZestawEtykieta(ZestawEtykieta ze);



        // Presety etykiet
        List<LabelPreset> GetLabelPresetsList();
        /// <summary>
        /// The same presets as a DataTable, for binding to a grid; GetLabelPresetsList returns them
        /// as typed objects.
        /// </summary>
        DataTable GetLabelPresets();
    }
}
