/*
 * Appends timestamped lines to system.log under the local application data folder, creating the
 * folder on each call so the first write works.
 */
namespace defendr.Utils
{
    public static class Logger
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroTix", "Defendr");

        public static void LogSystem(string message)
        {
            Directory.CreateDirectory(LogFolder);
            File.AppendAllText(Path.Combine(LogFolder, "system.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }
}
