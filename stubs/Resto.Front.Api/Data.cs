// Stand-in for the POS front terminal's API: the data types that the plugin reads, with only the
// members it reads. Terminal.cs holds the in-memory classes behind them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public enum EntityEventType
    {
        Created,
        Updated,
        Removed
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed
    }

    public enum PaymentStatus
    {
        NotProcessed,
        Processed
    }

    public enum CheckSplitRequiredResult
    {
        NotRequired,
        SplitRequired
    }

    /// <summary>PointOfSale is the order's one point of sale; null where a split is required.</summary>
    public class SplitCheckResult
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        string TabName { get; }
        string Comment { get; }
        int EstimatedGuestsCount { get; }
        bool IsBanquetOrder { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IDeliveryOrder : IOrder { }

    public interface IProduct : IEntity
    {
        string Name { get; }
        string Description { get; }
    }

    /// <summary>What products, modifiers and compound components have in common.</summary>
    public interface IOrderItem : IEntity
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderItem
    {
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        Orders.PaymentStatus Status { get; }
        IPointOfSale PointOfSale { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public class PaymentItemAdditionalData { }

    public class CardPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface IRestaurant
    {
        string IikoUid { get; }
        string CrmId { get; }
        string Currency { get; }
    }

    public interface ITerminal
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable : IEntity
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser : IEntity
    {
        string Name { get; }
        string CellPhone { get; }
    }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient : IEntity
    {
        string Name { get; }
        string Surname { get; }
        DateTime? BirthDate { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    /// <summary>Only logged by the plugin; no job makes one.</summary>
    public interface IKitchenOrder : IEntity
    {
        int Number { get; }
    }
}
