namespace Etykieta.Models
{
    /// <summary>
    /// Szablon etykiety z tabeli zestaw_etykieta: kod ZPL, ustawienia formularza i grafiki Images_1..Images_11.
    /// </summary>
    public class ZestawEtykieta
    {
        public int Id { get; set; }
        public string? Nazwa { get; set; }
        public string? Ustawienia { get; set; }
        public string? UstawieniaE { get; set; }
        public string? ZplCode { get; set; }
        public string? Uwagi { get; set; }
        public string[] Images { get; set; }
    }
}
