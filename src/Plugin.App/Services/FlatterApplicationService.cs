/*
 * Downloads the guest-screen app from the configured HTTP update source and keeps one installed
 * copy in the App folder under the plugin's configs directory. GetLatestAppVersion and DownloadApp
 * catch every error, log it and return null, so a failed check or download never throws.
 * InstallApp takes the zip path that DownloadApp returns and replaces the App folder, then records
 * the version and build in installed.txt, which the two Get methods read back. LaunchApp starts
 * the first *.exe returned from that folder and stores the Process in _process, which InstallApp
 * uses to stop the app before files are replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Обновление и запуск приложения гостевого экрана. Источник обновлений (AppSettings.UpdateSource) содержит
    /// файл version.txt с последней версией и архив {версия}.zip с папкой на каждую сборку (BuildName)
    /// </summary>
    public class FlatterApplicationService : IFlatterApplicationService
    {
        private const string VersionFileName = "version.txt";

        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly ILogger _logger;
        /// <summary>
        /// The app started by this instance's LaunchApp; null until then. A copy that LaunchApp
        /// only finds running by name is not stored here, so InstallApp does not stop it.
        /// </summary>
        private Process _process;

        public FlatterApplicationService(RemoteConfigurationService<GuestScreenConfig> configurationService, ILogger logger)
        {
            _configurationService = configurationService;
            _logger = logger;
        }

        private static string AppDirectory => Path.Combine(PluginContext.ConfigsDirectory, "App");

        private static string InstalledFile => Path.Combine(AppDirectory, "installed.txt");

        /// <summary>
        /// Trailing slashes are trimmed and exactly one is added, so Uri combining appends
        /// fileName: a source ending in ".../app" gives ".../app/version.txt", whereas without the
        /// slash "app" would be replaced.
        /// </summary>
        private Uri SourceUri(string fileName) =>
            new Uri(new Uri(_configurationService.Get().AppSettings.UpdateSource.TrimEnd('/') + "/"), fileName);

        public string GetLatestAppVersion()
        {
            try
            {
                using var client = new WebClient();
                // Trim drops the newline at the end of version.txt, so the result can be compared
                // and used in file names.
                return client.DownloadString(SourceUri(VersionFileName)).Trim();
            }
            catch (Exception e)
            {
                _logger.Warning("Источник обновлений приложения недоступен: {ErMsg}", e.Message);
                // Reading the configuration is inside the try too, so a missing or malformed
                // UpdateSource also ends here with null.
                return null;
            }
        }

        public string DownloadApp(string version)
        {
            try
            {
                var file = Path.Combine(Path.GetTempPath(), $"GuestScreenApp-{version}.zip");
                using var client = new WebClient();
                client.DownloadFile(SourceUri(version + ".zip"), file);
                return file;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка скачивания версии {Version} приложения", version);
                return null;
            }
        }

        public void InstallApp(string file, string version, string buildName)
        {
            // Staging folder is emptied first, because ZipFile.ExtractToDirectory throws if a file
            // it extracts already exists.
            var unpacked = Path.Combine(PluginContext.ConfigsDirectory, "AppUpdate");
            if (Directory.Exists(unpacked))
                Directory.Delete(unpacked, true);
            ZipFile.ExtractToDirectory(file, unpacked);
            var build = Path.Combine(unpacked, buildName);
            // The build is checked before the running app is stopped, so an archive without it
            // leaves the current install and process untouched.
            if (!Directory.Exists(build))
                throw new DirectoryNotFoundException($"В архиве версии {version} нет сборки {buildName}");

            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                // Waiting for exit releases the exe's file locks before the App folder is deleted.
                _process.WaitForExit();
            }
            if (Directory.Exists(AppDirectory))
                Directory.Delete(AppDirectory, true);
            Directory.Move(build, AppDirectory);
            Directory.Delete(unpacked, true);
            File.Delete(file);
            File.WriteAllLines(InstalledFile, new[] { version, buildName });
            _logger.Information("Установлена версия {Version} приложения, сборка {Build}", version, buildName);
        }

        public string GetInstalledAppVersion() => ReadInstalled(0);

        public string GetInstalledAppBuild() => ReadInstalled(1);

        /// <summary>
        /// A missing file, or one with fewer lines, gives null.
        /// </summary>
        private static string ReadInstalled(int line) =>
            File.Exists(InstalledFile) ? File.ReadAllLines(InstalledFile).ElementAtOrDefault(line) : null;

        public void LaunchApp()
        {
            if (_process != null && !_process.HasExited)
                return;

            var exe = Directory.Exists(AppDirectory) ? Directory.GetFiles(AppDirectory, "*.exe").FirstOrDefault() : null;
            if (exe == null)
            {
                _logger.Warning("Приложение не установлено");
                return;
            }

            // Also skips when any process with the exe's name runs, for example one started by
            // another instance; _process is then left unchanged.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Any())
                return;

            // WorkingDirectory is the App folder, so the app's relative paths resolve against its
            // own files.
            _process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = AppDirectory, UseShellExecute = false });
            _logger.Information("Приложение запущено: {Exe}", exe);
        }
    }
}
