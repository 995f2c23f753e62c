// Stand-in for the POS front terminal's API: the services, callbacks and exceptions that the
// plugin uses, with only the members it calls. The host itself is not rebuilt; Terminal.cs is an
// in-memory terminal that does its work.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Set by the host before it creates the plugin.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        IObservable<(IOrder Order, IReadOnlyCollection<IPaymentItem> Payments, IOperationService OperationService, IViewManager ViewManager)> BeforeDoCheque { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IReadOnlyList<IUser> GetUsers(bool includeDismissed);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IOrder GetOrderById(Guid orderId);
        IClient GetClientById(Guid clientId);
        SplitCheckResult NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, PaymentItemAdditionalData additionalData,
            IPointOfSale pointOfSale, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout);
        void AddErrorMessage(string message, string source, TimeSpan? timeout);
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid sessionId);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
    }

    public interface IReceiptPrinter { }

    public interface IPaymentDataContext { }

    /// <summary>A payment system that a plugin registers; the host calls it back.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>Licence module of the plugin; only the real host checks it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes are kept until IOperationService.SubmitChanges applies them.</summary>
    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType,
            IOrder order, IPointOfSale pointOfSale);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Null where GetOrderById finds no order.</summary>
        public static IOrder TryGetOrderById(this IOperationService operations, Guid orderId)
        {
            try
            {
                return operations.GetOrderById(orderId);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }
    }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    public class ChequeAdditionalInfo
    {
        /// <summary>
        /// This stub keeps only the e-mail and drops needReceipt, phone and settlementPlace, while
        /// the host's class keeps all four values.
        /// </summary>
        public ChequeAdditionalInfo(bool needReceipt, string phone, string email, string settlementPlace) => Email = email;

        public string Email { get; }
    }
}
