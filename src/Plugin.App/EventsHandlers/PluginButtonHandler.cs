/*
 * Adds the plugin's guest screen entries to the host plugins menu when the handler is created and
 * removes them on Dispose. The constructor gets its services from the Autofac lifetime scope. It
 * always registers the connection button, registers the configurator button only for the dev or
 * test release types, and keeps every returned registration in one CompositeDisposable. Each
 * button callback opens a dialog through the view service and logs any exception so it does not
 * reach the menu.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Plugin.App.EventsHandlers
{
    [Precreation]
    public sealed class PluginButtonHandler : IEventsHandler
    {
        private readonly IOperationService _operations;
        private readonly IViewService _viewService;
        private readonly IDialogService _dialogService;
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;

        /// <summary>
        /// Holds the IDisposable returned by each AddButtonToPluginsMenu call, so one Dispose
        /// releases every button registration at once.
        /// </summary>
        readonly CompositeDisposable _subscription = new CompositeDisposable();

        public PluginButtonHandler(ILifetimeScope lifetimeScope)
        {
            _operations = lifetimeScope.Resolve<IOperationService>();
            _viewService = lifetimeScope.Resolve<IViewService>();
            _dialogService = lifetimeScope.Resolve<IDialogService>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _scope = lifetimeScope;

            var releaseType = lifetimeScope.Resolve<IGeneralConstantsService>().ReleaseType;

            // The comparison is exact and case-sensitive, so a release type of "Dev", "prod" or
            // null leaves the configurator button out.
            if (releaseType == "dev" || releaseType == "test")
            {
                _operations.AddButtonToPluginsMenu("DEV | Конфигурация GuestScreen", OpenGuestScreenConfigurator)
                    .DisposeWith(_subscription);
            }


            _operations.AddButtonToPluginsMenu("Гостевой экран. Подключение приложения", OpenGuestScreenConnection)
                .DisposeWith(_subscription);
        }

        private void OpenGuestScreenConfigurator((IViewManager, IReceiptPrinter) arg)
        {
            try
            {
                _viewService.ShowGuestScreenConfigurator();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void OpenGuestScreenConnection((IViewManager, IReceiptPrinter) arg)
        {
            try
            {
                // Item1 is the view manager the menu passes in. The admin check chooses between
                // opening the connection dialog and showing an error notification with a back
                // button.
                if (arg.Item1.CheckAdminPermission())
                {
                    _viewService.ShowGuestScreenConnection();
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка",
                        $"Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.",
                        "Назад");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
