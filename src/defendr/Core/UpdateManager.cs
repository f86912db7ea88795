using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using defendr.Utils;

namespace defendr.Core
{
    public static class UpdateManager
    {
        private static readonly string OfficialPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalroTix", "Defendr");

        private const string RepoOwner = "ralrotixtech"; 
        private const string RepoName = "defendr_new";
#if DEBUG
        private static readonly string? UpdateUrl = Environment.GetEnvironmentVariable("DEFENDR_UPDATE_URL");
#else
        private static readonly string? UpdateUrl = null;
#endif
        
        private static string VersionUrl => $"{UpdateUrl ?? "https://raw.githubusercontent.com"}/{RepoOwner}/{RepoName}/main/version.txt?t={DateTime.Now.Ticks}";

        public static async Task CheckForUpdates()
        {
            try
            {
                if (Environment.GetCommandLineArgs().Contains("--dev")) return;

                using var handler = new HttpClientHandler { UseProxy = false };
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromMinutes(2);

                var versionStr = await client.GetStringAsync(VersionUrl);
                versionStr = versionStr.Trim();

                var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                if (!Version.TryParse(versionStr, out var remoteVersion)) return;

                if (remoteVersion > currentVersion)
                {
                    Logger.LogSystem($"Update disponível: v{remoteVersion} (Local: v{currentVersion})");

                    var result = MessageBox.Show(
                        $"Nova versão (v{remoteVersion}) disponível.\n" +
                        "O Defendr será atualizado para garantir sua proteção.\n\n" +
                        "Deseja continuar?",
                        "Atualização Necessária",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        await DecideAndPerformUpdate(client, versionStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogSystem("Erro no UpdateManager: " + ex.Message);
            }
        }

        /// <summary>
        /// Verifica se estamos rodando de Program Files. Se sim, update normal. Se não, migração e/ou instalação.
        /// </summary>
        private static async Task DecideAndPerformUpdate(HttpClient client, string versionTag)
        {
            string currentFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string officialCheck = OfficialPath.TrimEnd(Path.DirectorySeparatorChar);

            if (currentFolder.Equals(officialCheck, StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogSystem("Rodando do local correto. Iniciando Update Padrão.");
                // Update Normal (existente)
                string url = $"{UpdateUrl ?? "https://github.com"}/{RepoOwner}/{RepoName}/releases/download/v{versionTag}/defendr.exe";
                await PerformStandardUpdate(client, url);
            }
            else
            {
                Logger.LogSystem("Rodando fora de Program Files. Iniciando Migração/Instalação.");
                MessageBox.Show("Para concluir a atualização, o Defendr será instalado/atualizado na pasta correta do sistema (Program Files).", "Configurando Proteção", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                string url = $"{UpdateUrl ?? "https://github.com"}/{RepoOwner}/{RepoName}/releases/download/v{versionTag}/DefendrSetup.exe";
                await PerformMigration(client, url);
            }
        }


        /// Executa a atualização padrão
        private static async Task PerformStandardUpdate(HttpClient client, string url)
        {
             try
            {
                string currentFolder = AppDomain.CurrentDomain.BaseDirectory;
                string updaterPath = Path.Combine(currentFolder, "DefendrUpdater.exe");

                if (!File.Exists(updaterPath))
                {
                    Logger.LogSystem("DefendrUpdater não encontrado. Forçando migração.");
                    await PerformMigration(client, url.Replace("defendr.exe", "DefendrSetup.exe"));
                    return;
                }

                string tempFilePath = Path.Combine(Path.GetTempPath(), "defendr_new.exe");
                if (File.Exists(tempFilePath)) File.Delete(tempFilePath);

                byte[] fileBytes = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempFilePath, fileBytes);

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"\"{tempFilePath}\" \"{currentFolder}\" \"defendr.exe\"",
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(startInfo);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha no update: " + ex.Message);
            }
        }

        /// Executa a migração baixando o instalador do setup e instalando o defendr normalmente
        private static async Task PerformMigration(HttpClient client, string url)
        {
            try 
            {
                string tempSetup = Path.Combine(Path.GetTempPath(), "DefendrSetup.exe");
                if (File.Exists(tempSetup)) File.Delete(tempSetup);

                // download setup
                byte[] fileBytes = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempSetup, fileBytes);

                // instalador silencioso
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = tempSetup,
                    Arguments = "/SILENT /SP- /CLOSEAPPLICATIONS", // Silencioso
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(startInfo);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao iniciar instalador: " + ex.Message);
            }
        }
    }
}
