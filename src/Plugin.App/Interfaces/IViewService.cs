/*
 * Two commands that open the guest-screen connection and configurator views.
 */
namespace Plugin.App.Interfaces
{
    public interface IViewService
    {
        void ShowGuestScreenConnection();

        void ShowGuestScreenConfigurator();
    }
}
