// Stand-in for iikoFront's plugin API (Resto.Front.Api V8): the host's services, attributes and UI types
// that the plugin and the SDK stand-in call. iikoFront (a POS program) can't be had; Host.cs plays it.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What iikoFront creates at start and disposes at shutdown.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>The host's services for the loaded plugin, set by the host before the plugin is created.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static string ConfigsDirectory { get; set; }
    }

    public interface IReceiptPrinter
    {
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        IOrder TryGetOrderById(Guid orderId);
        IClient TryGetClientById(Guid clientId);
        IUser TryGetUserByPin(string pin);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);

        /// <summary>Registers an operation that other plugins call; the handler gets
        /// (request, caller plugin name, caller module id, terminal id) and returns the response.</summary>
        IDisposable RegisterExternalOperation(string serviceName, string operationName,
            Func<byte[], string, int, Guid, byte[]> handler);

        /// <summary>Calls an operation registered by the plugin with that module id; throws when there is none.</summary>
        byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] request);
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Asks the cashier to type a number; null when cancelled.</summary>
        string ShowKeypadDialog(string title);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface IPaymentScreenUpdatedContext
    {
        Guid OrderId { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}
