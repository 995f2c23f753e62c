// Stand-in for the POS front terminal (the host): an in-memory terminal that does the host's work
// behind the API in Api.cs and Data.cs. It is filled from a JSON file (Terminal.Load) or by tests;
// objects are defined once with "$id" and used elsewhere with {"$ref": ...}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Security.Authentication;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public class Terminal : IOperationService, INotificationService, ILog, ITerminal
    {
        private readonly List<IPaymentProcessor> paymentSystems = new List<IPaymentProcessor>();
        private readonly Subject<(IOrder Order, IReadOnlyCollection<IPaymentItem> Payments, IOperationService OperationService, IViewManager ViewManager)> beforeDoCheque =
            new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();

        public string Name { get; set; }
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public List<PointOfSale> PointsOfSale { get; set; } = new List<PointOfSale>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<User> Users { get; set; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DeliveryOrder> DeliveryOrders { get; set; } = new List<DeliveryOrder>();
        /// <summary>Orders that are opened after start, by OpenOrder.</summary>
        public List<Order> NewOrders { get; set; } = new List<Order>();

        /// <summary>Every log line and every message shown, as printed.</summary>
        public readonly List<string> Lines = new List<string>();

        public static Terminal Load(string path) => JsonConvert.DeserializeObject<Terminal>(File.ReadAllText(path));

        public void OpenOrder(Order order)
        {
            Orders.Add(order);
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Created, order.Snapshot()));
        }

        public bool HasLine(string line)
        {
            lock (Lines)
                return Lines.Contains(line);
        }

        private IEnumerable<Order> AllOrders => Orders.Concat(DeliveryOrders);

        public Order Find(Guid orderId) =>
            AllOrders.FirstOrDefault(o => o.Id == orderId) ?? throw new KeyNotFoundException("Order not found: " + orderId);

        /// <summary>The order to change: refused while a cashier has it open, or once it is closed.</summary>
        private Order Editable(IOrder order)
        {
            var target = Find(order.Id);
            if (target.InUse)
                throw new EntityAlreadyInUseException($"Order {target.Number} is in use");
            if (target.Status == OrderStatus.Closed)
                throw new PaymentActionFailedException($"Заказ {target.Number} закрыт", false);
            return target;
        }

        private void Write(string line)
        {
            lock (Lines)
                Lines.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// The host writes these to the plugin's log; this stub prints each one to the console with
        /// a level prefix and keeps it in Lines, where HasLine finds it.
        /// </summary>
        public void Info(string message) => Write("INFO " + message);
        public void Warn(string message) => Write("WARN " + message);
        public void Error(string message) => Write("ERROR " + message);
        public void Error(string message, Exception exception) => Write($"ERROR {message}: {exception}");

        public IObservable<(IOrder Order, IReadOnlyCollection<IPaymentItem> Payments, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque => beforeDoCheque;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey && paymentSystems.Any(p => p.PaymentSystemKey == paymentSystemKey)).ToList();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            paymentSystems.Add(paymentProcessor);
            return Disposable.Create(() => paymentSystems.Remove(paymentProcessor));
        }

        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminal GetHostTerminal() => this;
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections;
        /// <summary>The stand-in keeps no dismissed users.</summary>
        public IReadOnlyList<IUser> GetUsers(bool includeDismissed) => Users;

        /// <summary>The stand-in keeps no deleted orders.</summary>
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            AllOrders.Where(o => includeClosed || o.Status != OrderStatus.Closed).Select(o => o.Snapshot()).ToList();

        public IOrder GetOrderById(Guid orderId) => Find(orderId).Snapshot();
        public IClient GetClientById(Guid clientId) => Clients.First(c => c.Id == clientId);

        public SplitCheckResult NeedToSplitOrderBeforePayment(IOrder order)
        {
            var points = Find(order.Id).PointsOfSale();
            return points.Count > 1
                ? new SplitCheckResult { CheckSplitRequiredResult = CheckSplitRequiredResult.SplitRequired }
                : new SplitCheckResult { CheckSplitRequiredResult = CheckSplitRequiredResult.NotRequired, PointOfSale = points.FirstOrDefault() };
        }

        /// <summary>The first point of sale's items stay; each other point of sale's items go to a new order.</summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var original = Editable(order);
            var parts = new List<Order> { original };
            foreach (var point in original.PointsOfSale().Skip(1))
            {
                var part = original.Snapshot();
                part.Id = Guid.NewGuid();
                part.Number = AllOrders.Max(o => o.Number) + 1;
                part.Payments = new List<PaymentItem>();
                part.Products = original.Products.Where(i => i.Product.PointOfSale == point).ToList();
                part.Compounds = original.Compounds.Where(i => i.PointOfSale == point).ToList();
                original.Products.RemoveAll(i => i.Product.PointOfSale == point);
                original.Compounds.RemoveAll(i => i.PointOfSale == point);
                Orders.Add(part);
                parts.Add(part);
            }
            return parts.Select(o => o.Snapshot()).ToList();
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, PaymentItemAdditionalData additionalData,
            IPointOfSale pointOfSale, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            if (paymentType == null)
                throw new PaymentActionFailedException("Тип оплаты не найден", false);
            var target = Editable(order);
            var item = new PaymentItem
            {
                Type = (PaymentType)paymentType,
                Sum = sum,
                Status = isProcessed ? PaymentStatus.Processed : PaymentStatus.NotProcessed,
                PointOfSale = (PointOfSale)pointOfSale ?? target.PointsOfSale().FirstOrDefault(),
                AdditionalData = additionalData
            };
            target.Payments.Add(item);
            paymentSystems.FirstOrDefault(p => p.PaymentSystemKey == item.Type.PaymentSystemKey)
                ?.OnPaymentAdded(target.Snapshot(), item.Copy(), null, this, null, null, null);
            return item.Copy();
        }

        /// <summary>Raises BeforeDoCheque, then closes the order; refused while its payments don't cover it.</summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo)
        {
            var target = Editable(order);
            if (target.Payments.Sum(p => p.Sum) < target.ResultSum)
                throw new PaymentActionFailedException($"Заказ {target.Number} оплачен не полностью", false);
            var cheque = target.Snapshot();
            beforeDoCheque.OnNext((cheque, cheque.Payments, this, null));
            target.Status = OrderStatus.Closed;
            if (printCheque)
                Write($"Cheque: order {target.Number}, sum {target.ResultSum}, e-mail {chequeAdditionalInfo?.Email}");
        }

        /// <summary>
        /// This stub ignores source and timeout. The host shows the message on the terminal's
        /// screen; this stub only prints it with a "Notification: " or "Error message: " prefix and
        /// keeps it in Lines.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout) => Write("Notification: " + message);
        public void AddErrorMessage(string message, string source, TimeSpan? timeout) => Write("Error message: " + message);

        public ICredentials AuthenticateByPin(string pin) =>
            Users.Any(u => u.Pin == pin) ? new Credentials() : throw new AuthenticationException("Неверный пин-код");

        public ICredentials AuthenticateByUser(IUser user, Guid sessionId) =>
            Users.Any(u => u.Id == user.Id) ? new Credentials() : throw new AuthenticationException("Пользователь не найден");

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            foreach (var change in ((EditSession)editSession).Changes)
                change(this);
        }

        private class Credentials : ICredentials { }

        private class EditSession : IEditSession
        {
            internal readonly List<Action<Terminal>> Changes = new List<Action<Terminal>>();

            public IPaymentItem AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType,
                IOrder order, IPointOfSale pointOfSale)
            {
                var item = new PaymentItem { Type = (PaymentType)paymentType, Sum = sum, AdditionalData = additionalData, PointOfSale = (PointOfSale)pointOfSale };
                Changes.Add(t => t.Editable(order).Payments.Add(item));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) =>
                Changes.Add(t => t.Editable(order).Payment(paymentItem).Sum = sum);

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add(t =>
            {
                var target = t.Editable(order);
                target.Payments.Remove(target.Payment(paymentItem));
            });
        }
    }

    public class Restaurant : IRestaurant
    {
        [JsonProperty("uid")]
        public string IikoUid { get; set; }
        public string CrmId { get; set; }
        public string Currency { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
    }

    public class Section : IRestaurantSection
    {
        public string Name { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Pin { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public PointOfSale PointOfSale { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Surname { get; set; }
        public DateTime? BirthDate { get; set; }
        public List<Phone> Phones { get; set; } = new List<Phone>();
        IReadOnlyList<IPhone> IClient.Phones => Phones;
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    /// <summary>A modifier, and the base of product items and compound components.</summary>
    public class OrderItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public bool Deleted { get; set; }
        public List<OrderItem> Modifiers { get; set; } = new List<OrderItem>();
        public decimal Price => Product.Price;
        public decimal ResultSum => Price * Amount;
        public decimal? TaxPercent => Product.TaxPercent;
        IProduct IOrderItem.Product => Product;
        internal decimal Total => Deleted ? 0 : ResultSum + Modifiers.Sum(m => m.Total);
    }

    public class ProductItem : OrderItem, IOrderProductItem
    {
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class Component : OrderItem, IOrderCompoundItemComponent
    {
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; } = 1;
        public bool Deleted { get; set; }
        public Component PrimaryComponent { get; set; }
        public Component SecondaryComponent { get; set; }
        public List<OrderItem> CommonModifiers { get; set; } = new List<OrderItem>();
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
        internal PointOfSale PointOfSale => PrimaryComponent.Product.PointOfSale;
        internal decimal Total => Deleted ? 0 : PrimaryComponent.Total + (SecondaryComponent?.Total ?? 0) + CommonModifiers.Sum(m => m.Total);
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public PointOfSale PointOfSale { get; set; }
        public PaymentItemAdditionalData AdditionalData { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        IPointOfSale IPaymentItem.PointOfSale => PointOfSale;
        internal PaymentItem Copy() => (PaymentItem)MemberwiseClone();
    }

    /// <summary>Items are products and compound items; sums come from the items and the payments.</summary>
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public string TabName { get; set; }
        public string Comment { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public bool IsBanquetOrder { get; set; }
        public User Waiter { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();
        public List<ProductItem> Products { get; set; } = new List<ProductItem>();
        public List<CompoundItem> Compounds { get; set; } = new List<CompoundItem>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        /// <summary>Open on the terminal by a cashier: changes are refused.</summary>
        public bool InUse { get; set; }

        public decimal FullSum => Products.Sum(i => i.Total) + Compounds.Sum(i => i.Total);
        /// <summary>
        /// ResultSum equals FullSum here because this stub keeps no discounts or surcharges on
        /// orders. In the host, FullSum is the sum before them and ResultSum the sum after.
        /// </summary>
        public decimal ResultSum => FullSum;
        public decimal ProcessedPaymentsSum => Payments.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);

        IUser IOrder.Waiter => Waiter;
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Products.Concat<IOrderRootItem>(Compounds).ToList();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

        internal List<PointOfSale> PointsOfSale() =>
            Products.Select(i => i.Product.PointOfSale).Concat(Compounds.Select(i => i.PointOfSale)).Distinct().ToList();

        internal PaymentItem Payment(IPaymentItem item) => Payments.First(p => p.Id == ((PaymentItem)item).Id);

        /// <summary>A copy that later changes to the order don't reach.</summary>
        internal Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Products = Products.ToList();
            copy.Compounds = Compounds.ToList();
            copy.Payments = Payments.Select(p => p.Copy()).ToList();
            return copy;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder { }
}
