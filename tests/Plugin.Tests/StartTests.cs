/*
 * Starts the plugin with an extra disconnected connection and checks what it sets up: the WebView2
 * data folder, two menu buttons and one external operation. It then shows an order and checks the
 * context sent to the connected device. Finally it checks that disposing the plugin removes its
 * buttons and operations.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.App.Models.Config;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void Starts_as_iikoFront_does_sends_contexts_to_connected_devices_and_leaves_nothing_after_Dispose()
        {
            // The "old" connection is disconnected, and the Assert.All on every task below shows
            // nothing was queued for it.
            using var front = new Front(c => c.AppSettings.Connections.Add(
                new AppConnection { TerminalId = Guid.NewGuid(), ComponentKey = "old", Disconnected = true }));
            // Captured before Start so the same operations object can be checked after the plugin
            // is disposed.
            var operations = front.Host.Operations;
            front.Start();
            Assert.Equal(Path.Combine(front.Configs, "UserDataFolder"), Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER"));

            Assert.Equal(new[] { "DEV | Конфигурация GuestScreen", "Гостевой экран. Подключение приложения" },
                operations.PluginsMenu.Select(b => b.Caption));
            Assert.Equal(new[] { "21016318/GuestScreenLoyalty/UpdateContext" }, operations.ExternalOperations.Keys);

            front.Show(new Order { Number = 7, Items = new[] { new ProductItem { Product = new Product { Name = "Чай" }, Price = 100 } } });
            // Casting the token to string lets the number 7 match "7".
            var context = front.WaitForContext(c => (string)c.SelectToken("order.number") == "7");
            Assert.Equal("Чай", (string)context["order"]["orderItems"][0]["primary"]["name"]);
            Assert.All(front.Terminal.Tasks, t => Assert.Equal(("gs_update_context", "gs"), (t.Type, t.ComponentKey)));

            // The plugin is disposed here so its cleanup can be checked before the using statement
            // disposes the Front.
            front.Plugin.Dispose();
            Assert.Empty(operations.PluginsMenu);
            Assert.Empty(operations.ExternalOperations);
        }
    }
}
