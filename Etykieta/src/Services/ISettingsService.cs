/*
 * Loads and saves application settings and a MySQL password, and accepts a logger later.
 */
namespace Etykieta.Services
{
    public interface ISettingsService
    {
        AppSettings Load();
        void Save(AppSettings settings);
        void SaveMySqlPassword(string plainPassword);
        string LoadMySqlPassword();
        void AttachLogger(IEventLogger log);
    }
}
