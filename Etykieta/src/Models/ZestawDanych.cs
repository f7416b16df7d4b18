/*
 * Carries one data set together with its label template's fields as a plain property bag with no
 * logic; both arrays are created at a fixed length, so each slot stays null until it is filled.
 */
using System;

namespace Etykieta.Models
{
    /// <summary>
    /// Zestaw danych z tabeli zestawy_danych razem z polami jego szablonu etykiety.
    /// </summary>
    public class ZestawDanych
    {
        public int Id { get; set; }
        public int NumerKlienta { get; set; }
        public string? PLU { get; set; }
        public string? Kod { get; set; }
        public string? Nazwa { get; set; }
        public int ZestawEtykietaId { get; set; }
        public int DataDoDni { get; set; }
        public DateTime Utworzono { get; set; }
        public DateTime? Modyfikowano { get; set; }

        // txt_1..txt_15 (wypełniane po indeksie)
        public string[] Txt { get; set; } = new string[15];
        public string? Txt1Poz { get; set; }

        // Z szablonu (zestaw_etykieta)
        public string? EtykietaNazwa { get; set; }
        public string? ZplCode { get; set; }
        public string? Ustawienia { get; set; }
        public string? UstawieniaE { get; set; }
        public string? EtykietaUwagi { get; set; }
        /// <summary>
        /// Eleven slots, indexes 0 to 10; writing at index 11 or higher throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string[] Images { get; set; } = new string[11];
    }
}
