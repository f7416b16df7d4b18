namespace Etykieta.Models
{
    /// <summary>
    /// Wynik sprawdzenia, czy PLU lub nazwa są już użyte u klienta.
    /// </summary>
    public class DuplikatyZestawu
    {
        public bool PluIstnieje { get; set; }
        public bool NazwaIstnieje { get; set; }
    }
}
