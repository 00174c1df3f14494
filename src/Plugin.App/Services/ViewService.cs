/*
 * Opens the guest screen connection and configurator windows by passing the matching view model
 * type to the dialog service's ShowDialog. It holds no state besides that service.
 */
using Plugin.App.Interfaces;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Services
{
    public class ViewService : IViewService
    {
        private readonly IDialogService _dialogService;

        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public void ShowGuestScreenConnection()
        {
            _dialogService.ShowDialog<GuestScreenConnectionViewModel>();
        }

        public void ShowGuestScreenConfigurator()
        {
            _dialogService.ShowDialog<GuestScreenConfiguratorViewModel>();
        }
    }
}
