/*
 * Sends ZPL label code to a printer over USB, a serial port or TCP, or saves it to a file. Each
 * method works on its own, and the optional logger is the only shared state. USB printing asks the
 * user for a print queue and hands a temporary file to RawPrinterHelper. Serial printing opens a
 * COM port built from AppSettings, with fallbacks for bad values. TCP printing wraps the code in
 * start and end commands and sends it without reading a reply. USB, serial and file errors end in
 * a message box; serial outcomes are also logged; TCP errors go to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Etykieta.Services
{
    public class PrinterService : IPrinterService
    {
        private readonly IEventLogger? _log;

        /// <summary>
        /// With a null logger the ?. calls skip logging, and only message boxes report results.
        /// </summary>
        public PrinterService(IEventLogger? log = null)
        {
            _log = log;
        }
        public void PrintUsb(string zpl)
        {
            try
            {
                PrintDialog pd = new PrintDialog();
                // Cancelling the dialog ends the method with nothing written; ShowDialog returns
                // bool?, so only true goes on.
                if (pd.ShowDialog() != true)
                    return;

                string printerName = pd.PrintQueue.FullName;
                // GetTempFileName creates an empty file in the temp folder, which the ZPL text
                // then overwrites.
                string tempFile = Path.GetTempFileName();

                File.WriteAllText(tempFile, zpl, Encoding.UTF8);

                // The temporary file is deleted whether sending succeeds or throws.
                try
                {
                    // RawPrinterHelper receives only the queue's full name and the file path, not
                    // the ZPL string itself.
                    RawPrinterHelper.SendFileToPrinter(printerName, tempFile);
                }
                finally
                {
                    File.Delete(tempFile);
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including the temp file write, is shown to the user but not
                // logged, unlike the serial path.
                MessageBox.Show("Błąd podczas drukowania USB:\n" + ex.Message);
            }
        }
        public void PrintSerial(string zpl, AppSettings s)
        {
            // The stopwatch starts before validation, so the logged times include port setup and
            // opening.
            var sw = Stopwatch.StartNew();
            // Podstawowa walidacja konfiguracji
            if (string.IsNullOrWhiteSpace(s.PortName))
            {
                // elapsedMs is left null because no port was touched.
                _log?.Log(level: "ERROR", source: "PRINT", eventName: "SerialPrintError",
                          message: "Brak nazwy portu COM w konfiguracji.", details: new { portName = s.PortName }, success: false, elapsedMs: null, errorCode: "MissingPortName");

                MessageBox.Show("Brak nazwy portu COM w konfiguracji.", "Błąd drukarki RS232",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Parity parsedParity = Parity.None;
            // Parsing ignores case, so "even" gives Parity.Even; an empty or unknown name falls
            // back to Parity.None.
            if (!Enum.TryParse<Parity>(s.Parity, true, out parsedParity))
                parsedParity = Parity.None;

            StopBits parsedStopBits = StopBits.One;
            // The same rule applies: "two" gives StopBits.Two, and anything that cannot be parsed
            // gives StopBits.One.
            if (!Enum.TryParse<StopBits>(s.StopBits, true, out parsedStopBits))
                parsedStopBits = StopBits.One;

            // The port's properties are set inside the try, so a value the port rejects ends in
            // the general catch. For example, BaudRate 0 becomes 9600 and DataBits 9 becomes 8.
            try
            {
                using SerialPort port = new SerialPort
                {
                    PortName = s.PortName,
                    BaudRate = (s.BaudRate > 0 ? s.BaudRate : 9600),
                    DataBits = (s.DataBits >= 5 && s.DataBits <= 8) ? s.DataBits : 8,
                    Parity = parsedParity,
                    StopBits = parsedStopBits,
                    Handshake = Handshake.None,
                    DtrEnable = false,
                    RtsEnable = false,
                    WriteTimeout = 5000,
                    ReadTimeout = 5000,
                    Encoding = Encoding.ASCII, // ZPL w ASCII
                    NewLine = "\n"
                };

                // Opening throws UnauthorizedAccessException when another program holds the port,
                // and that case has its own message below.
                port.Open();

                // Wysyłamy dokładny ciąg (bez dodatków).
                byte[] buffer = port.Encoding.GetBytes(zpl);
                // The ASCII encoding turns any character above 127, such as a Polish letter, into
                // '?' before writing.
                port.Write(buffer, 0, buffer.Length);

                // The logged baud is the one actually used, after the 9600 fallback.
                _log?.Log(level: "INFO", source: "PRINT", eventName: "SerialPrintSuccess",
                      message: null, details: new { portName = s.PortName, baud = port.BaudRate },
                      success: true, elapsedMs: (int)sw.ElapsedMilliseconds);

                // This modal box appears while the port is still open; the using declaration
                // closes the port only when the try block ends.
                MessageBox.Show("Wysłano do drukarki przez port COM",
                                "Drukarka RS232", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                _log?.Log(level: "ERROR", source: "PRINT", eventName: "SerialPrintError",
                      message: uaEx.Message, details: new { portName = s.PortName, exception = uaEx.ToString() },
                      success: false, elapsedMs: (int)sw.ElapsedMilliseconds, errorCode: "UnauthorizedAccessException");

                MessageBox.Show(
                    $"Port {s.PortName} jest zajęty lub brak uprawnień.\n{uaEx.Message}",
                    "Błąd drukarki RS232", MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
            catch (TimeoutException toEx)
            {
                // Reached when a write does not finish within the 5000 ms WriteTimeout.
                _log?.Log(level: "ERROR", source: "PRINT", eventName: "SerialPrintError",
                      message: toEx.Message, details: new { portName = s.PortName, exception = toEx.ToString() },
                      success: false, elapsedMs: (int)sw.ElapsedMilliseconds, errorCode: "TimeoutException");

                MessageBox.Show(
                    $"Przekroczono czas oczekiwania przy komunikacji z {s.PortName}.\n{toEx.Message}",
                    "Błąd drukarki RS232", MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
            catch (IOException ioEx)
            {
                _log?.Log(level: "ERROR", source: "PRINT", eventName: "SerialPrintError",
                      message: ioEx.Message, details: new { portName = s.PortName, exception = ioEx.ToString() },
                      success: false, elapsedMs: (int)sw.ElapsedMilliseconds, errorCode: "IOException");

                MessageBox.Show(
                    $"Błąd I/O portu {s.PortName}.\n{ioEx.Message}",
                    "Błąd drukarki RS232", MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from an invalid port setting, is logged with
                // its type name as the error code.
                _log?.Log(level: "ERROR", source: "PRINT", eventName: "SerialPrintError",
                      message: ex.Message, details: new { portName = s.PortName, exception = ex.ToString() },
                      success: false, elapsedMs: (int)sw.ElapsedMilliseconds, errorCode: ex.GetType().Name);

                MessageBox.Show(
                    "Błąd podczas drukowania przez port COM:\n" + ex.Message,
                    "Błąd drukarki RS232", MessageBoxButton.OK, MessageBoxImage.Error
                );
            }
        }
        public void PrintTcp(string zpl, string ip, int port)
        {
            try
            {
                // Trimming removes outer whitespace before the start and end checks and before
                // CRLF is appended.
                string content = zpl.Trim();

                // Zapewnij obecność ^XA i ^XZ (żeby ZP510 nie dał STATUS 87)
                if (!content.Contains("^XA"))
                    content = "^XA\n" + content;
                // Both checks search anywhere in the text. For example, "^FO50,50^FDA^FS" becomes
                // "^XA\n^FO50,50^FDA^FS\n^XZ" and then gets "\r\n" appended.
                if (!content.Contains("^XZ"))
                    content = content + "\n^XZ";

                // dopisz CRLF
                content += "\r\n";

                using var client = new TcpClient();
                // These timeouts cover socket sends and receives; the Connect call below is not
                // bounded by them.
                client.SendTimeout = 2000;
                client.ReceiveTimeout = 2000;
                // NoDelay turns off Nagle batching, so the small payload goes out at once.
                client.NoDelay = true;

                // Połącz
                client.Connect(ip, port);

                using var ns = client.GetStream();

                // Unlike the serial path, TCP sends UTF-8, so non-ASCII characters become
                // multi-byte sequences.
                byte[] data = Encoding.UTF8.GetBytes(content);

                // Wyślij
                ns.Write(data, 0, data.Length);
                ns.Flush();

                // Dla ZP510 ważne:
                // NIE czekamy na żaden odczyt → odczyt ZAWSZE powoduje STATUS 87

                // Zamknij tylko nadawanie (TCP FIN)
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace. The using declarations dispose
                // the stream and client first. Nothing is logged or shown here, so the caller must
                // handle connection and write errors.
                throw; // przekazujemy wyżej do UI
            }
        }

        /// <summary>
        /// Returns true only after the file is written; cancelling the dialog or a write error
        /// returns false.
        /// </summary>
        public bool SaveZplToFile(string zpl, string suggestedName = "wydruk_zestaw.zpl")
        {
            try
            {
                var dialog = new SaveFileDialog();
                dialog.Title = "Zapisz ZPL do pliku";
                dialog.Filter = "Pliki ZPL (*.zpl)|*.zpl|Pliki tekstowe (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*";
                dialog.FileName = suggestedName;

                if (dialog.ShowDialog() == true)
                {
                    File.WriteAllText(dialog.FileName, zpl, Encoding.UTF8);
                    MessageBox.Show("Zapisano wydruk do pliku:\n" + dialog.FileName, "Sukces");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania pliku:\n" + ex.Message, "Błąd");
                return false;
            }
        }
    }
}
