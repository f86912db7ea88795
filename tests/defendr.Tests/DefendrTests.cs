/*
 * Runs defendr.exe under mono as a separate process against a local HttpListener that plays the
 * release server, then checks it through port 8080 and, for update dialogs, through xdotool window
 * searches. Start points the app at that listener with DEFENDR_UPDATE_URL and sets XDG_DATA_HOME,
 * which decides where system.log is written. GetBlockPage retries the connection while the app
 * starts up. Answer waits for a window by title and presses Return in it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace defendr.Tests
{
    // Cada teste inicia o defendr.exe, que escuta sempre na porta 8080: rodam em sequência.
    public class DefendrTests
    {
        /// <summary>
        /// Must match both the prefix ServeRelease listens on and the value Start passes to the
        /// app.
        /// </summary>
        private const string UpdateUrl = "http://127.0.0.1:8765";
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public async Task StartServesBlockPageToEachRequest()
        {
            using var defendr = Start("--dev", BinFolder);
            try
            {
                // Two requests in a row check that the server keeps accepting after serving the
                // first connection.
                for (var i = 0; i < 2; i++)
                {
                    var response = await GetBlockPage();
                    Assert.StartsWith("HTTP/1.1 403 Forbidden", response);
                    Assert.Contains("Este conteúdo não contribui para um ambiente saudável.", response);
                }
            }
            finally { defendr.Kill(); }
        }

        [Fact]
        public void NewerVersionDownloadsAndStartsInstaller()
        {
            // A new GUID folder for each run means the log read below holds only this run's lines.
            var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using var server = ServeRelease("9.9.9");
            using var defendr = Start("", dataHome);
            try
            {
                // The dialogs are answered in order. Each Answer call polls for up to about 60
                // seconds.
                Answer("Atualiza.*Necess");
                Answer("Configurando Prote");
                // The app must exit on its own with code 0. Its redirected output must then hold
                // the arguments that the stub installer prints.
                Assert.True(defendr.WaitForExit(60000));
                Assert.Equal(0, defendr.ExitCode);
                Assert.Contains("DefendrSetup /SILENT /SP- /CLOSEAPPLICATIONS", defendr.StandardOutput.ReadToEnd());
                Assert.Contains("Update disponível: v9.9.9 (Local: v1.0.0.0)",
                    File.ReadAllText(Path.Combine(dataHome, "RalroTix", "Defendr", "system.log")));
            }
            finally { if (!defendr.HasExited) defendr.Kill(); }
        }

        [Fact]
        public async Task OlderVersionShowsNoDialogAndKeepsRunning()
        {
            // 1.0 is not newer than the local version, so no dialog should appear.
            using var server = ServeRelease("1.0");
            using var defendr = Start("", BinFolder);
            try
            {
                Assert.StartsWith("HTTP/1.1 403 Forbidden", await GetBlockPage());
                // Gives the update check time to run before asserting that no window matches.
                // Empty xdotool output means no match.
                await Task.Delay(3000);
                Assert.Equal("", Run("xdotool", "search --name \"Atualiza.*Necess\""));
                Assert.False(defendr.HasExited);
            }
            finally { defendr.Kill(); }
        }

        private static Process Start(string arguments, string dataHome)
        {
            // The path is quoted so that spaces in BinFolder survive.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, "defendr.exe")}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["DEFENDR_UPDATE_URL"] = UpdateUrl;
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(info);
        }

        private static async Task<string> GetBlockPage()
        {
            using var client = new TcpClient();
            // The catch filter allows retries only while tries < 60. At 500 ms apart that is about
            // 30 seconds; on the 61st failure the SocketException propagates.
            for (var tries = 0; !client.Connected; tries++)
            {
                try { await client.ConnectAsync(IPAddress.Loopback, 8080); }
                catch (SocketException) when (tries < 60) { await Task.Delay(500); }
            }
            var request = Encoding.ASCII.GetBytes("GET /qualquer HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            await client.GetStream().WriteAsync(request, 0, request.Length);
            // Reading to the end relies on the server closing the connection after sending the
            // page.
            return await new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEndAsync();
        }

        // Substituto do servidor de releases: version.txt e o DefendrSetup.exe do stub.
        private static HttpListener ServeRelease(string version)
        {
            // Keys are absolute URL paths. Any other path gets a 404.
            var files = new Dictionary<string, byte[]>
            {
                ["/ralrotixtech/defendr_new/main/version.txt"] = Encoding.ASCII.GetBytes(version),
                ["/ralrotixtech/defendr_new/releases/download/v9.9.9/DefendrSetup.exe"] = File.ReadAllBytes(Path.Combine(BinFolder, "DefendrSetup.exe"))
            };
            var server = new HttpListener();
            server.Prefixes.Add(UpdateUrl + "/");
            server.Start();
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            return server;
        }

        // O xdotool não casa os acentos do título (WM_NAME), por isso só a parte sem acentos.
        private static void Answer(string title)
        {
            var window = "";
            // Polls every 500 ms, up to 120 times.
            for (var tries = 0; window == "" && tries < 120; tries++)
            {
                Thread.Sleep(500);
                window = Run("xdotool", $"search --name \"{title}\"");
            }
            Thread.Sleep(1000);
            // xdotool prints one window id per line; only the first one gets the Return key.
            Run("xdotool", $"key --window {window.Split('\n')[0]} Return");
        }

        private static string Run(string file, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Trimmed so that a search with no match compares equal to "".
            return process.StandardOutput.ReadToEnd().Trim();
        }
    }
}
