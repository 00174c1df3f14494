/*
 * Tests the two buttons the plugin adds to the host's plugins menu, the checks and dialogs behind
 * them, the connection payload, and the configurator's loading of the saved config. Dialogs
 * replaces the dialog and constants services so that what opens is recorded as view-model type
 * names and notification titles. Buttons builds a PluginButtonHandler on a small Autofac container
 * over the host's operation service without starting the plugin, so the release type can differ
 * from test to test. Where WPF cannot run, the tests check the log or resolve parts of the view
 * model directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Clients.Payload;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Newtonsoft.Json.Linq;
using Plugin.App.EventsHandlers;
using Plugin.App.Models.Payload;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Host;
using Serilog.Core;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Plugin.Tests
{
    public class ButtonsAndDialogsTests
    {
        /// <summary>
        /// Captions must match exactly, because PressButton takes the first menu entry with that
        /// caption and throws when none matches.
        /// </summary>
        private const string ConnectionButton = "Гостевой экран. Подключение приложения";
        private const string DevButton = "DEV | Конфигурация GuestScreen";

        /// <summary>Records what the buttons open instead of opening WPF windows.</summary>
        private sealed class Dialogs : IDialogService, IGeneralConstantsService
        {
            public readonly List<string> Opened = new List<string>();
            /// <summary>
            /// The same module id is used by LoyaltyTests when it calls the plugin's UpdateContext
            /// operation.
            /// </summary>
            public int PluginLicenseModuleId => 21016318;
            public string ReleaseType { get; set; }
            /// <summary>
            /// Dialogs are recorded by view-model type name and notifications by title, in the
            /// order they are opened.
            /// </summary>
            public void ShowDialog<TViewModel>() where TViewModel : class => Opened.Add(typeof(TViewModel).Name);
            public void ShowNotification(string title, string message, string button) => Opened.Add(title);
        }

        /// <summary>
        /// This is ReactiveUI's IScreen, since iiko's screen types are not imported here; its
        /// RoutingState is all the configurator view model is handed as its host screen.
        /// </summary>
        private sealed class Screen : IScreen
        {
            public RoutingState Router { get; } = new RoutingState();
        }

        private static (PluginButtonHandler, Dialogs) Buttons(Front front, string releaseType)
        {
            var dialogs = new Dialogs { ReleaseType = releaseType };
            var builder = new ContainerBuilder();
            // PluginContext.Operations is the host's OperationService, so buttons added by this
            // handler land in front.Host.Operations.PluginsMenu.
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(dialogs).As<IDialogService, IGeneralConstantsService>();
            builder.RegisterType<ViewService>().AsImplementedInterfaces();
            builder.RegisterInstance(Logger.None).As<Serilog.ILogger>();
            return (new PluginButtonHandler(builder.Build()), dialogs);
        }

        [Fact]
        public void The_connection_button_asks_an_administrators_pin_and_opens_the_dialog()
        {
            using var front = new Front();
            front.Host.Operations.Users.Add(new User { Pin = "1111", IsAdministrator = true });
            front.Start();
            var viewManager = new ViewManager { Pin = "1111" };

            front.Host.Operations.PressButton(ConnectionButton, viewManager);
            // One keypad request shows that the PIN is asked once; the dialog itself is only seen
            // through the stack trace in the log.
            Assert.Single(viewManager.Asked);
            // WPF does not run under Mono: the chain is seen reaching the dialog's window.
            Assert.Contains("at Plugin.App.Services.ViewService.ShowGuestScreenConnection", front.Log);
        }

        [Fact]
        public void The_connection_dialog_opens_for_administrators_only_and_the_DEV_button_for_dev_and_test_builds()
        {
            using var front = new Front();
            front.Host.Operations.Users.Add(new User { Pin = "1111", IsAdministrator = true });
            front.Host.Operations.Users.Add(new User { Pin = "2222" });
            var (handler, dialogs) = Buttons(front, "test");
            // The front is not started in this test, so the menu holds only the handler's buttons:
            // DEV first, then the connection button.
            Assert.Equal(new[] { DevButton, ConnectionButton }, front.Host.Operations.PluginsMenu.Select(b => b.Caption));

            // The PINs are an administrator, a non-administrator, an unknown PIN and a cancelled
            // keypad; only the first opens the connection dialog, and each of the other three
            // shows a notification titled "Ошибка".
            foreach (var pin in new[] { "1111", "2222", "9999", null })
                front.Host.Operations.PressButton(ConnectionButton, new ViewManager { Pin = pin });
            // The DEV button opens the configurator even though this view manager would cancel any
            // keypad.
            front.Host.Operations.PressButton(DevButton, new ViewManager());
            Assert.Equal(new[] { "GuestScreenConnectionViewModel", "Ошибка", "Ошибка", "Ошибка", "GuestScreenConfiguratorViewModel" }, dialogs.Opened);

            // Disposing the handler removes both buttons it added.
            handler.Dispose();
            Assert.Empty(front.Host.Operations.PluginsMenu);
            // With a release build, only the connection button is added.
            Buttons(front, "release");
            Assert.Equal(new[] { ConnectionButton }, front.Host.Operations.PluginsMenu.Select(b => b.Caption));
        }

        [Fact]
        public async Task The_connection_payload_is_published_with_this_terminal_and_device()
        {
            using var front = new Front();
            var operations = front.Host.Operations;
            operations.Restaurant = new Restaurant { Name = "Кофейня", CompanyName = "ООО Кофе", Address = "Мира, 1" };
            operations.Terminal.Name = "Касса 1";
            operations.TerminalsGroup.Name = "Зал";
            front.Start();
            var device = front.Plugin.Container.Resolve<ITerminalServiceConfiguration>();
            // The concrete PayloadClient is needed to read back what was published through its
            // Payloads dictionary.
            var payloads = (PayloadClient)front.Plugin.Container.Resolve<IPayloadClient>();

            // What GuestScreenConnectionViewModel publishes (the view model needs WPF to load).
            var model = new SetPayloadModel { Expiration = 3, Payload = new ConnectionPayload(device, operations) };
            Assert.NotNull(await payloads.SetInfoAsync("123456", model));

            var payload = JObject.Parse(payloads.Payloads["123456"].Json);
            // The JSON keys are snake_case: the connection block carries the device guid and
            // component key, and terminal_info carries the host's terminal, terminal group and
            // restaurant.
            Assert.Equal((device.DeviceGuid, device.ComponentKey), ((Guid)payload["connection"]["terminal_id"], (string)payload["connection"]["component_name"]));
            Assert.Equal((operations.Terminal.Id, "Касса 1", operations.TerminalsGroup.Id, "Зал"),
                ((Guid)payload["terminal_info"]["terminal"]["id"], (string)payload["terminal_info"]["terminal"]["name"],
                (Guid)payload["terminal_info"]["terminal_group"]["id"], (string)payload["terminal_info"]["terminal_group"]["name"]));
            Assert.Equal(("Кофейня", "ООО Кофе", "Мира, 1"), ((string)payload["terminal_info"]["restaurant"]["name"],
                (string)payload["terminal_info"]["restaurant"]["company_name"], (string)payload["terminal_info"]["restaurant"]["address"]));
        }

        [Fact]
        public void The_configurator_loads_the_saved_config()
        {
            // The config is saved before the plugin starts, so the view model sees these values on
            // its first load.
            using var front = new Front(c =>
            {
                c.LoyaltySettings.LoyaltyEnabled = true;
                c.AppSettings.BuildName = "linux";
                c.AppSettings.SessionExpirationTimeMinutes = 30;
            });
            front.Start();
            // Save and Save default call WPF's Dispatcher.Invoke(Action), which Mono's WindowsBase lacks.
            var viewModel = front.Plugin.Container.Resolve<GuestScreenConfiguratorViewModel>(TypedParameter.From<IScreen>(new Screen()));
            // A bound view sees the fields through their change notifications.
            string shown = null;
            // AppBuildName is read through its change notification, as a bound view would read it,
            // so the load may finish after the view model is resolved.
            using var binding = viewModel.WhenAnyValue(v => v.AppBuildName).Subscribe(v => shown = v);
            Assert.True(Front.WaitFor(() => shown == "linux"));
            // PluginEnabled and AppEnabled come out true without being set here, and the session
            // timeout reaches the view model as the string "30".
            Assert.Equal((true, true, true, "30"), (viewModel.PluginEnabled, viewModel.LoyaltyEnabled, viewModel.AppEnabled, viewModel.AppSessionTimeout));
            // The device name is empty here, while the terminal id is the front's DeviceId and the
            // component key is "gs".
            Assert.Contains($"TerminalId: {Front.DeviceId}\nDeviceName: \nComponentKey: gs", viewModel.Subs);

            // Changing the saved file and running LoadCommand again must refresh the bound field.
            front.Configure(c => c.AppSettings.BuildName = "ios");
            viewModel.LoadCommand.Execute().Subscribe();
            Assert.True(Front.WaitFor(() => shown == "ios"));

            // A config that fails to load is logged, not thrown on to the host.
            front.Configure(c => c.LoyaltySettings = null);
            // The error handler keeps a failed command from throwing into the test, and the
            // failure is then found in the log.
            viewModel.LoadCommand.Execute().Subscribe(_ => { }, _ => { });
            Assert.True(Front.WaitFor(() => front.Log.Contains("NullReferenceException")));
        }
    }
}
