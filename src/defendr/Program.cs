/*
 * Starts the app on a Windows Forms synchronization context, starts an update check without
 * awaiting it, and runs a loopback TCP server on port 8080 that answers each connection with the
 * block page while the message loop runs.
 */
using System.Net;
using System.Net.Sockets;
using defendr.Content;
using defendr.Core;

namespace defendr
{
    public static class Program
    {
        private const int BlockPagePort = 8080;

        [STAThread]
        public static void Main()
        {
            // Set before the update check starts, so awaits inside it resume on this thread, whose
            // message loop Application.Run pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _ = UpdateManager.CheckForUpdates();
            Task.Run(ServeBlockPage);
            Application.Run();
        }

        private static async Task ServeBlockPage()
        {
            var listener = new TcpListener(IPAddress.Loopback, BlockPagePort);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each client gets its own task, so a slow client does not hold up the accept
                // loop.
                _ = Task.Run(async () =>
                {
                    using var stream = client.GetStream();
                    // One read of up to 8192 bytes consumes the request. Its content is ignored.
                    await stream.ReadAsync(new byte[8192], 0, 8192);
                    await BlockPage.SendAsync(stream);
                });
            }
        }
    }
}
