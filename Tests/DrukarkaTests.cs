/*
 * Tests PrinterService.PrintTcp against a local listener on a free loopback port. Odbierz accepts
 * one connection in the background and reads it to the end as UTF-8, so it returns exactly what
 * PrintTcp sent once the sender closed the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Etykieta.Services;
using Xunit;

namespace Etykieta.Tests
{
    public class DrukarkaTests
    {
        private static string Odbierz(string zpl)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var odbior = Task.Run(() =>
                {
                    using var client = listener.AcceptTcpClient();
                    using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    return reader.ReadToEnd();
                });
                new PrinterService().PrintTcp(zpl, "127.0.0.1", port);
                return odbior.Result;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PrintTcp_DodajeXaXzTylkoGdyBrak_IZakonczenieCrLf()
        {
            // Whitespace around the text is trimmed. Missing ^XA and ^XZ are added on their own
            // lines, and CRLF ends the payload. The Polish letters check that the bytes are UTF-8.
            Assert.Equal("^XA\n^FDZażółć^FS\n^XZ\r\n", Odbierz("  ^FDZażółć^FS \n"));
            Assert.Equal("^XA^FDx^FS^XZ\r\n", Odbierz("^XA^FDx^FS^XZ"));
        }

        [Fact]
        public void PrintTcp_BezOdbiorcy_RzucaWyjatek()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is reserved and then released, so nothing listens there and the connect
            // attempt must surface as a SocketException.
            listener.Stop();

            Assert.ThrowsAny<SocketException>(() => new PrinterService().PrintTcp("^XA^XZ", "127.0.0.1", port));
        }
    }
}
