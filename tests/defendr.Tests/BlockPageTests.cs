/*
 * Tests the block page writer directly over a real loopback socket: the server side sends the page
 * with a custom message, and the client reads the whole response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using defendr.Content;
using Xunit;

namespace defendr.Tests
{
    public class BlockPageTests
    {
        [Fact]
        public async Task SendsForbiddenPageWithMessageAndByteLength()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // connecting.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // Disposing the server connection closes it, which lets ReadToEndAsync on the client
            // finish.
            using (var server = await listener.AcceptTcpClientAsync())
            {
                await BlockPage.SendAsync(server.GetStream(), "Pornografia bloqueada");
            }
            listener.Stop();

            var response = await new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEndAsync();
            var page = response.Substring(response.IndexOf("\r\n\r\n") + 4);

            Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", response);
            Assert.Contains("<p>Pornografia bloqueada</p>", page);
            // A custom message must replace the default text rather than be added to it.
            Assert.DoesNotContain("ambiente saudável", page);
            // Content-Length must count UTF-8 bytes of the body, not characters, because accented
            // text makes the two differ.
            Assert.Contains($"Content-Length: {Encoding.UTF8.GetByteCount(page)}\r\n", response);
        }
    }
}
