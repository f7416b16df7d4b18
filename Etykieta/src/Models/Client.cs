/*
 * Holds one row of the klient table: its id, client number, assigned label template id, and an
 * optional name and notes.
 */
namespace Etykieta.Models
{
    /// <summary>
    /// Klient z tabeli klient.
    /// </summary>
    public class Client
    {
        public int Id { get; set; }
        public int NumerKlienta { get; set; }
        public int ZestawEtykieta { get; set; }
        public string? Nazwa { get; set; }
        public string? Uwagi { get; set; }
    }
}
