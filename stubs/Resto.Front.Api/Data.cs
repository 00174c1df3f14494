// Stand-in for iikoFront's plugin API (Resto.Front.Api V8): the data the host hands to plugins
// (orders, clients, payments, screens, organization, users).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public sealed class Product
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class Service
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IDiscountItem
    {
        decimal DiscountSum { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        Product Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        Service Service { get; }
        decimal Price { get; }
        decimal Cost { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Product Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        bool Deleted { get; }
        Product Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        decimal Sum { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public class PaymentItemAdditionalData
    {
    }

    /// <summary>Additional data of a payment with iikoCard bonuses.</summary>
    public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        string Name { get; }
        string Surname { get; }
        string CardNumber { get; }
        IReadOnlyList<Phone> Phones { get; }
    }

    public sealed class Phone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        Data.Orders.IOrder Order { get; }
    }

    public interface IOrderPayScreen : IScreenWithOrder
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRestaurant
    {
        string Name { get; }
        string CompanyName { get; }
        string Address { get; }
        bool IsRoundingDownOrderSum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        bool IsAdministrator { get; }
    }
}
