/*
 * Keeps the configured app current and running. Each Elapsed run reads the remote guest-screen
 * config and stops early when either the plugin or the app is disabled. It then asks the
 * application service for the latest version and compares it, and the configured build name, with
 * what is installed. On any mismatch it downloads and installs that version before launching the
 * app.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Awesome.Worker.Base;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class LaunchAppWorker : BaseWorker
    {
        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly IFlatterApplicationService _flatterApplicationService;

        /// <summary>
        /// Passes a worker name and a ten-second interval to BaseWorker, and calls Start only after
        /// both services are assigned, because Elapsed reads them.
        /// </summary>
        public LaunchAppWorker(RemoteConfigurationService<GuestScreenConfig> configurationService,
            IFlatterApplicationService flatterApplicationService, ILogger logger) : base("LaunchAppWorker", 10.Seconds(),
            logger)
        {
            _configurationService = configurationService;
            _flatterApplicationService = flatterApplicationService;
            Start();
        }

        public override void Elapsed()
        {
            GuestScreenConfig config = _configurationService.Get();
            // Both switches must be on; otherwise nothing is checked, installed or launched.
            if (!config.PluginEnabled || !config.AppSettings.Enabled)
            {
                return;
            }

            try
            {
                var newVersion = _flatterApplicationService.GetLatestAppVersion();
                // A null or empty latest version ends the run without launching the app.
                if (string.IsNullOrEmpty(newVersion))
                {
                    Logger.Debug("Не удалось получить последнюю версию приложения");
                    return;
                }

                var installedVersion = _flatterApplicationService.GetInstalledAppVersion();
                var installedBuild = _flatterApplicationService.GetInstalledAppBuild();
                // Any difference triggers a reinstall, not only a newer version. For example,
                // installed 1.2 build A, latest 1.2, configured build B: the builds differ, so 1.2
                // is reinstalled as build B.
                if (newVersion != installedVersion || config.AppSettings.BuildName != installedBuild)
                {
                    Logger.Information("Обновление приложения");
                    Logger.Information("Установленная версия: " + installedVersion +  ", доступна: " + newVersion);
                    Logger.Information("Установленная сборка: " + installedBuild +  ", запрошена: " + config.AppSettings.BuildName);
                    var fileApp = _flatterApplicationService.DownloadApp(newVersion);
                    // A failed download ends this run without launching the app.
                    if (fileApp == null)
                    {
                        Logger.Error("Ошибка скачивания приложения.");
                        return;
                    }
                    _flatterApplicationService.InstallApp(fileApp, newVersion, config.AppSettings.BuildName);

                }
                // Runs whether or not an update took place.
                _flatterApplicationService.LaunchApp();
            }
            catch (Exception ex)
            {
                // Exceptions from any service call are logged here and do not leave Elapsed.
                Logger.Error(ex, "Ошибка в воркере установки приожения.");
            }
        }
    }
}
