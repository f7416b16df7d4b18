/*
 * Declares the ways ZPL text leaves the program: USB print queue, serial port, TCP, or file.
 */
namespace Etykieta.Services
{
    public interface IPrinterService
    {
        void PrintUsb(string zpl);
        void PrintSerial(string zpl, AppSettings s);
        void PrintTcp(string zpl, string ip, int port);
        bool SaveZplToFile(string zpl, string suggestedName = "wydruk_zestaw.zpl");
    }
}
