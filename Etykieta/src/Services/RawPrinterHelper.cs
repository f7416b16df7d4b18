/*
 * Sends a file's bytes to a printer as one single-page RAW document. SendFileToPrinter opens the
 * printer, starts the document and page, and writes the whole buffer. It then ends the page, the
 * document and the printer in reverse order. Nested try/finally blocks end the document and close
 * the handle even when a later step throws.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Etykieta.Services
{
    /// <summary>
    /// Wysyła bajty pliku bez zmian (RAW) do kolejki wydruku Windows przez winspool.drv,
    /// więc drukarka dostaje polecenia ZPL zamiast wyrenderowanej strony.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Matches the Win32 DOC_INFO_1 layout field by field. Level 1 in StartDocPrinter selects
        /// this layout, and the Unicode strings suit the W entry points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] bytes, int count, out int written);

        /// <summary>
        /// Rzuca Win32Exception, gdy któreś wywołanie winspool się nie powiedzie.
        /// </summary>
        public static void SendFileToPrinter(string printerName, string fileName)
        {
            // The file is read before the printer is opened, so a missing file fails while no
            // printer handle exists.
            byte[] bytes = File.ReadAllBytes(fileName);

            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie można otworzyć drukarki: " + printerName);
            try
            {
                // The RAW data type makes the spooler pass the bytes through unchanged.
                // pOutputFile stays null, so the job goes to the printer rather than to a file.
                var di = new DOCINFO { pDocName = Path.GetFileName(fileName), pDataType = "RAW" };
                if (!StartDocPrinter(hPrinter, 1, di))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw new Win32Exception(Marshal.GetLastWin32Error());

                    // Niepełny zapis też jest błędem
                    bool ok = WritePrinter(hPrinter, bytes, bytes.Length, out int written);
                    // The error code is captured straight after WritePrinter, before
                    // EndPagePrinter can overwrite the thread's last Win32 error.
                    int err = Marshal.GetLastWin32Error();
                    // The page is ended even when the write failed, so the finally blocks only
                    // have to end the document and close the printer.
                    EndPagePrinter(hPrinter);
                    if (!ok || written != bytes.Length)
                        throw new Win32Exception(err, "Nie wysłano całego pliku do drukarki.");
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
