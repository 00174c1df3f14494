/*
 * Hosts the plugin in a FrontHost on a configs folder unique to each instance, with one saved
 * connection for DeviceId, so tests can drive it like iikoFront does. The constructor saves a
 * config with a greeting and that connection, then applies the test's own changes. Start loads
 * EntryPoint, and only after that do Plugin, Terminal, Sent and WaitForContext work. Show hands
 * orders to the host, Sent reads what the terminal client queued for DeviceId, and Dispose stops
 * the plugin and any processes whose ids it logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;
using Resto.Front.Api.Host;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>iikoFront with the plugin: a host stand-in on a configs folder of its own, with one connected device.</summary>
    public sealed class Front : IDisposable
    {
        /// <summary>
        /// Static, so every Front in the test run shares this id, and Sent filters on it.
        /// </summary>
        public static readonly Guid DeviceId = Guid.NewGuid();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
        /// under the temp path.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        public readonly FrontHost Host;

        public Front(Action<GuestScreenConfig> configure = null)
        {
            Host = new FrontHost(Configs);
            Configure(config =>
            {
                config.UiConstants.GreetingText = "Привет";
                // The test's configure delegate runs after this line, so it can add more
                // connections or replace the greeting.
                config.AppSettings.Connections.Add(new AppConnection { TerminalId = DeviceId, ComponentKey = "gs" });
                configure?.Invoke(config);
            });
        }

        /// <summary>Changes the saved config, as the maker's backend does.</summary>
        public void Configure(Action<GuestScreenConfig> change)
        {
            // Each call makes a new service, reads the saved config, applies the change and saves
            // it back, so calls after Start change what the running plugin can read.
            var configuration = new RemoteConfigurationService<GuestScreenConfig>();
            var config = configuration.Get();
            change(config);
            configuration.Save(config);
        }

        public string Configs => Path.Combine(Root, "configs");
        public EntryPoint Plugin { get; private set; }
        /// <summary>
        /// Throws NullReferenceException before Start, because Plugin is still null, and
        /// InvalidCastException if the container registers a different ITerminalService.
        /// </summary>
        public TerminalServiceClient Terminal => (TerminalServiceClient)Plugin.Container.Resolve<ITerminalService>();

        /// <summary>The contexts sent to the connected device, oldest first.</summary>
        public List<JObject> Sent => Terminal.Tasks.Where(t => t.TerminalId == DeviceId).Select(t => JObject.Parse(t.Payload)).ToList();

        /// <summary>
        /// Returns an empty string until the plugin has written its log file.
        /// </summary>
        public string Log
        {
            get
            {
                var path = Path.Combine(Configs, "logs", "plugin.log");
                if (!File.Exists(path))
                    return "";
                // FileShare.ReadWrite lets this read succeed while the log is still open for
                // writing.
                using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }
        }

        public Front Start()
        {
            Plugin = (EntryPoint)Host.LoadPlugin(typeof(EntryPoint));
            return this;
        }

        /// <summary>The cashier opens the order on the edit screen, or on the pay screen.</summary>
        public void Show(Order order, bool pay = false)
        {
            // The order is stored by Id before the screen is shown, so any lookup of that Id
            // during the screen change finds it.
            Host.Operations.Orders[order.Id] = order;
            Host.ShowScreen(pay ? new OrderPayScreen { Order = order } : (Resto.Front.Api.Data.Screens.IScreen)new OrderEditScreen { Order = order });
        }

        /// <summary>Waits until the last context sent satisfies the condition.</summary>
        public JObject WaitForContext(Func<JObject, bool> condition, double seconds = 5)
        {
            JObject last = null;
            // Only the newest context is tested, so an earlier match does not count. The captured
            // last context goes into the failure message.
            Assert.True(WaitFor(() => (last = Sent.LastOrDefault()) != null && condition(last), seconds), "last context: " + last);
            return last;
        }

        /// <summary>
        /// Checks the condition at least once, even with seconds at 0, then polls every 50 ms. With
        /// the default 5 seconds that is about 100 polls before it returns false instead of
        /// throwing.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // The null check lets a Front that never started be disposed.
            Plugin?.Dispose();
            var appLog = Path.Combine(Configs, "GuestScreenApp.log");
            if (File.Exists(appLog))
                foreach (var pid in File.ReadAllLines(appLog))
                    try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (SystemException) { } // exited already
        }
    }
}
