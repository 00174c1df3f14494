// The example host: does iikoFront's part and no more. It loads the plugin, plays a cashier and a companion
// loyalty plugin, and prints what reached the terminal service, what the app worker installed and started,
// and what is left of the plugin after Dispose.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Plugin;
using Plugin.App.Models.Config;
using LoyaltyData = Plugin.App.Models.GuestScreen.LoyaltyData;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Autofac;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;

var root = Path.Combine(Path.GetTempPath(), "guest-screen-example");
// Removes the previous run's tree so every run starts empty; otherwise File.Copy and
// ZipFile.CreateFromDirectory below would throw because their target files already exist.
if (Directory.Exists(root))
    Directory.Delete(root, true);
var configs = Path.Combine(root, "PluginConfigs");
var host = new FrontHost(configs);

// The update source: latest version 1.0.0, its archive holding the "windows" build of the app.
var source = Directory.CreateDirectory(Path.Combine(root, "updates")).FullName;
File.WriteAllText(Path.Combine(source, "version.txt"), "1.0.0");
var build = Directory.CreateDirectory(Path.Combine(root, "build", "windows")).FullName;
// The app binary is expected next to the host's own executable; the copy goes into a folder named
// after the build.
File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GuestScreenApp.exe"), Path.Combine(build, "GuestScreenApp.exe"));
// The archive is made from root/build without its base folder, so the entry inside 1.0.0.zip is
// windows/GuestScreenApp.exe, and the build name matches the top-level folder.
ZipFile.CreateFromDirectory(Path.GetDirectoryName(build), Path.Combine(source, "1.0.0.zip"));

// The remote config, as the maker's backend writes it: one connected guest-screen device.
var deviceId = Guid.Parse("0b7c1d2e-0000-4000-8000-00000000a001");
var config = new GuestScreenConfig();
config.UiConstants.GreetingText = "Добро пожаловать";
config.LoyaltySettings.LoyaltyEnabled = true;
config.AppSettings.UpdateSource = new Uri(source).AbsoluteUri;
config.AppSettings.Connections.Add(new AppConnection { TerminalId = deviceId, ComponentKey = "guest_screen", DeviceName = "Планшет у кассы" });
new RemoteConfigurationService<GuestScreenConfig>().Save(config);

host.Operations.Restaurant = new Restaurant { Name = "Кофейня на Мира", CompanyName = "ООО Кофе", Address = "пр. Мира, 1" };
host.Operations.Terminal.Name = "Касса 1";
var client = new Client { Name = "Анна", Surname = "Петрова", CardNumber = "7001", Phones = new[] { new Phone { Value = "+79990001122", IsMain = true } } };
// The client is stored under its own Id, the same Id that the order's CustomerIds carries below.
host.Operations.Clients[client.Id] = client;

// The cast to EntryPoint gives access to Container for the terminal-service check and to Dispose
// at the end.
var plugin = (EntryPoint)host.LoadPlugin(typeof(EntryPoint));
Console.WriteLine("Plugins menu: " + string.Join(" | ", host.Operations.PluginsMenu.Select(b => b.Caption)));

// The companion loyalty plugin: answers GetLoyaltyData, and pushes one UpdateContext.
var moduleId = host.Operations.ModuleId;
// The handler ignores its Guid argument and returns the same points every time. The returned
// registration is kept so it can be disposed after the plugin.
var companion = host.Operations.RegisterExternalOperation<Guid, LoyaltyData>("GuestScreenLoyalty", "GetLoyaltyData",
    _ => new LoyaltyData { ClientPointsTotal = 120, ClientPointsAvailable = 100, OrderPointsEarned = 5 }, Serilog.Core.Logger.None);

// The latte is kept in a variable so its Amount can be changed later on the same order object.
var latte = new ProductItem { Product = new Product { Name = "Латте" }, Price = 200, AssignedModifiers = new[] { new ModifierItem { Product = new Product { Name = "Сироп" }, Price = 30 } } };
var order = new Order
{
    Number = 1042,
    Items = new IOrderItem[]
    {
        latte,
        new ServiceItem { Service = new Service { Name = "Доставка к столу" }, Price = 50 },
        new CompoundItem
        {
            PrimaryComponent = new CompoundItemComponent { Product = new Product { Name = "Пицца Маргарита" }, Price = 300 },
            SecondaryComponent = new CompoundItemComponent { Product = new Product { Name = "Пицца Пепперони" }, Price = 350 }
        }
    },
    CustomerIds = new[] { client.Id }
};
// The order is stored under its Id, which UpdatePaymentScreen later receives.
host.Operations.Orders[order.Id] = order;
host.ShowScreen(new OrderEditScreen { Order = order });
Thread.Sleep(1500);
latte.Amount = 2;
order.AppliedDiscounts = new[] { new Discount { DiscountSum = 40 } };
// The same order instance is passed again after its quantity and discount were changed in place.
host.ChangeOrder(order);
Thread.Sleep(1500);
// The module id and the GuestScreenLoyalty name are the same ones the companion was registered
// with.
host.Operations.CallExternalOperation<LoyaltyData, object>(moduleId, "GuestScreenLoyalty", "UpdateContext",
    new LoyaltyData { ClientPointsTotal = 120, ClientPointsAvailable = 90, ExceptedDiscount = 10, PromotionsApplied = 1 }, Serilog.Core.Logger.None);
Thread.Sleep(1500);
host.ShowScreen(new OrderPayScreen { Order = order });
host.UpdatePaymentScreen(order.Id, new ViewManager(), new PaymentItem { Sum = 90, AdditionalData = new IikoCard51PaymentItemAdditionalData() });
Thread.Sleep(2500);
order.Status = OrderStatus.Closed;
host.ChangeOrder(order);
Thread.Sleep(1000);
host.ShowScreen(new LockScreen());
Thread.Sleep(12000); // the closed order stays on the guest screen for 10 s

// The cast throws InvalidCastException if the container resolves ITerminalService to any other
// implementation.
var terminalService = (TerminalServiceClient)plugin.Container.Resolve<ITerminalService>();
Console.WriteLine($"Terminal service tasks ({terminalService.Tasks.Count}):");
foreach (var task in terminalService.Tasks)
    Console.WriteLine($"  {task.Type} -> device {task.TerminalId} ({task.ComponentKey}): {task.Payload}");

var appDirectory = Path.Combine(configs, "App");
// The first line is read as the version and the second as the build, so a file with fewer than two
// lines throws IndexOutOfRangeException.
var installed = File.ReadAllLines(Path.Combine(appDirectory, "installed.txt"));
// Each log line holds one process id, so the line count is the number of starts, and the cleanup
// loop parses the same lines.
var starts = File.ReadAllLines(Path.Combine(configs, "GuestScreenApp.log"));
Console.WriteLine($"Guest-screen app: version {installed[0]}, build {installed[1]} installed in {appDirectory}; started {starts.Length} time(s)");

plugin.Dispose();
companion.Dispose();
// Printing the menu and operations after both Dispose calls shows what the plugin and the
// companion left behind.
Console.WriteLine("After Dispose, plugins menu: [" + string.Join(" | ", host.Operations.PluginsMenu.Select(b => b.Caption)) + "]");
Console.WriteLine("After Dispose, external operations: [" + string.Join(", ", host.Operations.ExternalOperations.Keys) + "]");
// GetProcessById throws ArgumentException for a process that has already exited, which stops the
// loop.
foreach (var pid in starts)
    System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill();
