// Stand-in for iikoFront itself, the host that loads the plugin: its in-memory side, which the example and
// the tests use to play the cashier (orders, clients, users, screens, the plugins menu, other plugins).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>The host: sets PluginContext, loads a plugin, and raises what the cashier does.</summary>
    public sealed class FrontHost
    {
        public FrontHost(string configsDirectory)
        {
            Directory.CreateDirectory(configsDirectory);
            PluginContext.ConfigsDirectory = configsDirectory;
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
        }

        public OperationService Operations { get; } = new OperationService();
        public NotificationService Notifications { get; } = new NotificationService();

        /// <summary>Creates the plugin as iikoFront does: parameterless, under the module id of its licence attribute.</summary>
        public IFrontPlugin LoadPlugin(Type entryPointType)
        {
            Operations.PluginName = entryPointType.Assembly.GetName().Name;
            Operations.ModuleId = entryPointType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            return (IFrontPlugin)Activator.CreateInstance(entryPointType);
        }

        public void ShowScreen(IScreen screen) => Notifications.Screens.OnNext(screen);

        public void ChangeOrder(IOrder order)
        {
            Operations.Orders[order.Id] = order;
            Notifications.Orders.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        public void UpdatePaymentScreen(Guid orderId, IViewManager viewManager, params IPaymentItem[] payments) =>
            Notifications.Payments.OnNext((new PaymentScreenUpdatedContext { OrderId = orderId, Payments = payments }, viewManager));
    }

    public sealed class NotificationService : INotificationService
    {
        public readonly Subject<IScreen> Screens = new Subject<IScreen>();
        public readonly Subject<EntityChangedEventArgs<IOrder>> Orders = new Subject<EntityChangedEventArgs<IOrder>>();
        public readonly Subject<(IPaymentScreenUpdatedContext, IViewManager)> Payments =
            new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();

        public IObservable<IScreen> ScreenChanged => Screens;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Orders;
        public IObservable<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated => Payments;
    }

    public sealed class OperationService : IOperationService
    {
        public string PluginName { get; set; }
        public int ModuleId { get; set; }
        public Terminal Terminal { get; set; } = new Terminal();
        public TerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup();
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public ConcurrentDictionary<Guid, IOrder> Orders { get; } = new ConcurrentDictionary<Guid, IOrder>();
        public ConcurrentDictionary<Guid, IClient> Clients { get; } = new ConcurrentDictionary<Guid, IClient>();
        public List<User> Users { get; } = new List<User>();

        /// <summary>The plugins menu: caption and callback of each button, in the order added.</summary>
        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> PluginsMenu { get; } =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        /// <summary>Registered external operations by "moduleId/service/operation".</summary>
        public ConcurrentDictionary<string, Func<byte[], string, int, Guid, byte[]>> ExternalOperations { get; } =
            new ConcurrentDictionary<string, Func<byte[], string, int, Guid, byte[]>>();

        public ITerminal GetHostTerminal() => Terminal;
        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : null;
        public IClient TryGetClientById(Guid clientId) => Clients.TryGetValue(clientId, out var client) ? client : null;
        public IUser TryGetUserByPin(string pin) => Users.FirstOrDefault(u => u.Pin == pin);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            lock (PluginsMenu)
                PluginsMenu.Add(button);
            return Disposable.Create(() =>
            {
                lock (PluginsMenu)
                    PluginsMenu.Remove(button);
            });
        }

        /// <summary>The cashier presses a plugins-menu button.</summary>
        public void PressButton(string caption, IViewManager viewManager) =>
            PluginsMenu.First(b => b.Caption == caption).Callback((viewManager, null));

        public IDisposable RegisterExternalOperation(string serviceName, string operationName,
            Func<byte[], string, int, Guid, byte[]> handler)
        {
            var key = $"{ModuleId}/{serviceName}/{operationName}";
            if (!ExternalOperations.TryAdd(key, handler))
                throw new InvalidOperationException($"Operation {key} is already registered");
            return Disposable.Create(() => ExternalOperations.TryRemove(key, out _));
        }

        public byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] request)
        {
            var key = $"{moduleId}/{serviceName}/{operationName}";
            if (!ExternalOperations.TryGetValue(key, out var handler))
                throw new InvalidOperationException($"Operation {key} is not registered");
            return handler(request, PluginName, ModuleId, Terminal.Id);
        }
    }

    /// <summary>The cashier's dialogs: answers a keypad with <see cref="Pin"/> (null: cancelled).</summary>
    public sealed class ViewManager : IViewManager
    {
        public string Pin { get; set; }
        public List<string> Asked { get; } = new List<string>();

        public string ShowKeypadDialog(string title)
        {
            Asked.Add(title);
            return Pin;
        }
    }

    public sealed class User : IUser
    {
        public string Pin { get; set; }
        public bool IsAdministrator { get; set; }
    }

    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Restaurant : IRestaurant
    {
        public string Name { get; set; }
        public string CompanyName { get; set; }
        public string Address { get; set; }
        public bool IsRoundingDownOrderSum { get; set; }
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Surname { get; set; }
        public string CardNumber { get; set; }
        public IReadOnlyList<Phone> Phones { get; set; } = new List<Phone>();
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; } = new List<IOrderItem>();
        public IReadOnlyList<IDiscountItem> AppliedDiscounts { get; set; } = new List<IDiscountItem>();
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public sealed class Discount : IDiscountItem
    {
        public decimal DiscountSum { get; set; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public sealed class ServiceItem : IOrderServiceItem
    {
        public bool Deleted { get; set; }
        public Service Service { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price;
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        public bool Deleted { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public sealed class CompoundItemComponent : IOrderCompoundItemComponent
    {
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price;
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public sealed class ModifierItem : IOrderModifierItem
    {
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount;
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    public sealed class PaymentScreenUpdatedContext : IPaymentScreenUpdatedContext
    {
        public Guid OrderId { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; }
    }

    public sealed class OrderEditScreen : IScreenWithOrder
    {
        public IOrder Order { get; set; }
    }

    public sealed class OrderPayScreen : IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }

    public sealed class LockScreen : IScreen
    {
    }
}
