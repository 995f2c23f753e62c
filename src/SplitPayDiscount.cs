/*
 * Acts as the payment processor registered by SplitPayPlugin. Its payment, return and
 * emergency-cancel callbacks only write the sum or order to the plugin log: no money moves, no
 * request is sent and nothing is validated. Manual data collection is refused by throwing, and
 * silent payment is allowed for any input. After logging, preliminary-payment editing returns
 * false. The key and the name are both the class name, and SplitPayPlugin.DiscountType uses that
 * same name to look up the active payment type.
 */
using System;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.SplitPayPlugin
{
    public class SplitPayDiscount : IPaymentProcessor
    {
        /// <summary>
        /// Resolves to the literal "SplitPayDiscount". SplitPayPlugin.DiscountType passes the same
        /// nameof to GetActivePaymentTypes, so a rename changes both sides together, but a payment
        /// type set up under the old key would then no longer be found.
        /// </summary>
        public string PaymentSystemKey => nameof(SplitPayDiscount);
        public string PaymentSystemName => nameof(SplitPayDiscount);

        /// <summary>
        /// One static logger is shared by all instances and is created with this class's name.
        /// </summary>
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger(nameof(SplitPayDiscount));

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returns true whatever the sum, order id (including null), payment type or context.
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier,
            IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Throws PaymentActionFailedException with a message that refuses manual addition, so
            // interactive entry of this payment type stops before any data is collected. The false
            // argument is passed through as given.
            throw new PaymentActionFailedException("Нельзя добавлять вручную", false);
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer,
            UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs. orderId may be null and goes to the InfoOrder overload that takes a
            // Guid?.
            _logger.InfoOrder($"EmergencyCancelPayment on sum: {sum}", orderId, nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // Silent variant of the emergency cancel. It also only logs and undoes nothing.
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum: {sum}", orderId,
                nameof(EmergencyCancelPaymentSilently));
        }

        public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Logs through the InfoOrder overload that takes the IOrder itself, unlike the Guid?
            // overload used by the return and cancel methods.
            _logger.InfoOrder($"OnPaymentAdded", order, nameof(OnPaymentAdded));
        }

        public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Deleting the payment only logs, so removing it changes no state here.
            _logger.InfoOrder($"OnPaymentDeleting", order, nameof(OnPaymentDeleting));
        }

        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Logs the attempt. The method then reports false for any order or payment item.
            _logger.InfoOrder($"OnPreliminaryPaymentEditing", order, nameof(OnPreliminaryPaymentEditing));
            return false;
        }

        public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs the sum. Nothing is sent and no state changes, so the call completes for
            // any amount, including zero or a negative value.
            _logger.InfoOrder($"Pay on sum: {sum}", order, nameof(Pay));
        }

        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            // The silent pay path behaves like Pay: it logs the sum and does nothing else.
            _logger.InfoOrder($"PaySilently on sum: {sum}", order, nameof(PaySilently));
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer,
            UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // A return only logs the amount, and nothing is reversed anywhere.
            _logger.InfoOrder($"ReturnPayment on sum: {sum}", orderId, nameof(ReturnPayment));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // The silent return matches ReturnPayment: it logs and does nothing else.
            _logger.InfoOrder($"ReturnPaymentSilently on sum: {sum}", orderId, nameof(ReturnPaymentSilently));
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer,
            UI.IViewManager viewManager)
        {
            // This overload has no transaction id or context. It logs the sum with a possibly null
            // order id.
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum: {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
        }
    }
}
