/*
 * Writes a complete HTTP 403 response to the client stream as a small HTML page, then closes the
 * stream, so callers must not use it afterwards.
 */
using System.Net.Sockets;
using System.Text;

namespace defendr.Content
{
    public static class BlockPage
    {
        public static async Task SendAsync(NetworkStream stream, string? message = null)
        {
            // A null message falls back to the built-in default sentence.
            var html =
            "\n<html>\n" +
            "<head><title>Conteúdo bloqueado</title></head>\n" +
            "<body style='font-family:sans-serif;text-align:center'>\n" +
            "<h2>Conteudo nao permitido</h2>\n" +
            "<p>" + (
                message
                ?? "Este conteúdo não contribui para um ambiente saudável."
            ) + "</p>\n" +
            "</body>\n" +
            "</html>";

            // Content-Length counts UTF-8 bytes, not characters, because the accented text uses
            // more bytes than characters.
            var response =
            "HTTP/1.1 403 Forbidden\r\n" +
            "Content-Type: text/html\r\n" +
            $"Content-Length: {Encoding.UTF8.GetByteCount(html)}\r\n\r\n" +
            html;

            var bytes = Encoding.UTF8.GetBytes(response);
            await stream.WriteAsync(bytes);
            stream.Close();
        }
    }
}
