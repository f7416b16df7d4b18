namespace Etykieta
{
    /// <summary>
    /// Ustawienia programu zapisywane w settings.json; hasło do bazy jest osobno w settings.sec.
    /// </summary>
    public class AppSettings
    {
        // Połączenie z MariaDB (port zawsze 3306)
        public string MySqlServer { get; set; } = "";
        public string MySqlDatabase { get; set; } = "";
        public string MySqlUser { get; set; } = "";

        // Drukarka RS232 (Parity i StopBits jako tekst, np. "None", "One")
        public string PortName { get; set; } = "";
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public string Parity { get; set; } = "";
        public string StopBits { get; set; } = "";
    }
}
