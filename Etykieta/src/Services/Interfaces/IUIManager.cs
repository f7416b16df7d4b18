namespace Etykieta.Services.Interfaces
{
    /// <summary>
    /// Interfejs odpowiedzialny za obsługę całego interfejsu użytkownika aplikacji Etykieta.
    /// </summary>
    public interface IUIManager
    {
        /// <summary>
        /// Aktualizuje interfejs użytkownika na podstawie XML z bazy (Ustawienia).
        /// </summary>
        void ApplyUstawieniaXml_E(string ustawieniaE);

        /// <summary>
        /// Renderuje podgląd etykiety na podstawie kodu ZPL.
        /// </summary>
        void RenderZplPreview(string zpl);
    }
}
