/*
 * Serves as the plugin entry point. The constructor logs the settings with secrets masked and
 * hooks domain-wide unhandled exceptions. It then opens a websocket client built from settings and
 * the host restaurant's IikoUid, registers SplitPayDiscount as a payment system, and subscribes to
 * cheque and order notifications. New orders go to the socket when they are created. Orders paid
 * with the configured payment type are reported in BeforeDoCheque once every payment is processed.
 * Each disposable is pushed onto a stack, so Dispose releases them in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.SplitPayPlugin.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SplitPayPlugin
{
    [PluginLicenseModuleId(21016318)]
    public class SplitPayPlugin : IFrontPlugin
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SplitPayPlugin));

        /// <summary>
        /// Last in, first out: the notification subscriptions are disposed first and the socket
        /// last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private Websocket socket;
        private SplitPayDiscount paymentProcess;

        /// <summary>
        /// Queried on every access and never cached. It yields the first active payment type under
        /// the SplitPayDiscount key, or null if there is none.
        /// </summary>
        public static IPaymentType DiscountType =>
            PluginContext.Operations.GetActivePaymentTypes(nameof(SplitPayDiscount)).FirstOrDefault();

        public void Dispose()
        {
            // Popping until the stack is empty means each disposable is released exactly once,
            // even if Dispose is called again.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        public SplitPayPlugin()
        {
            LogSettings();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            subscriptions = new Stack<IDisposable>();

            socket = new Websocket(Resto.Front.Api.SplitPayPlugin.Properties.Settings.Default.websocket_server, 
                Resto.Front.Api.SplitPayPlugin.Properties.Settings.Default.pos_id,
                Resto.Front.Api.PluginContext.Operations.GetHostRestaurant().IikoUid,
                Resto.Front.Api.SplitPayPlugin.Properties.Settings.Default.token);

            paymentProcess = new SplitPayDiscount();
           
            // Not awaited. LogExceptions only logs a fault in the returned task, so a failed
            // connection does not stop the plugin from loading.
            socket.InitAsync().LogExceptions();
            // Pushed before the registration and subscriptions, so it is disposed after them.
            // Handlers that use the socket therefore stop first.
            subscriptions.Push(socket);

            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcess));

            subscriptions.Push(
                PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque)
            );

            subscriptions.Push(
                 PluginContext.Notifications.OrderChanged.Subscribe(OrderChanged)
            );
        }

        private void BeforeDoCheque((Data.Orders.IOrder Order, IReadOnlyCollection<IPaymentItem> Payments, Api.IOperationService OperationService, Api.UI.IViewManager ViewManager) ctx)
        {            
            // The payment type is looked up by name from the payment_type setting on every cheque.
            // If no type has that name, the id is null, no Guid equals it, and nothing is sent.
            // For example, a misspelled setting silently disables reporting.
            if (ctx.Order.Payments.Any(x => x.Type.Id == PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name == Resto.Front.Api.SplitPayPlugin.Properties.Settings.Default.payment_type)?.Id))
            {
                // Statuses are checked over the notification's Payments, not the order's. An empty
                // collection passes All, so it still triggers the send.
                if (ctx.Payments.All(x => x.Status == Resto.Front.Api.Data.Orders.PaymentStatus.Processed))
                {
                    _logger.InfoOrder("SendPayInformation", ctx.Order, nameof(BeforeDoCheque));
                    // The point-of-sale name comes from the first payment. It is null when there
                    // are no payments or when that payment has no point of sale.
                    socket.SendOrderPaid(ctx.Order, ctx.Payments.FirstOrDefault()?.PointOfSale?.Name);
                }
            }
        }

        private void OrderChanged(EntityChangedEventArgs<Data.Orders.IOrder> ctx)
        {            
            // Only creation is forwarded. Updates and deletions of orders are ignored.
            if (ctx.EventType == EntityEventType.Created)
            {
                socket.SendOrderCreated(ctx.Entity);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only records the exception and whether the runtime is terminating. It cannot prevent
            // termination.
            _logger.Error($"Unhandled exception in current domain. IsTerminating: {e.IsTerminating}. Exception: {e.ExceptionObject}");
        }

        private static void LogSettings()
        {
            try
            {
                // Wrapped in try/catch so that a failure while building the message, such as a
                // null pos_inn collection making Cast throw, is logged instead of escaping the
                // constructor.
                _logger.Info(
                    "Current settings: pin = " + MaskSecret(Properties.Settings.Default.pin) +
                    ", pos_inn = " + string.Join(", ", Properties.Settings.Default.pos_inn.Cast<string>()) +
                    ", payment_type = " + Properties.Settings.Default.payment_type +
                    ", websocket_server = " + Properties.Settings.Default.websocket_server +
                    ", pos_id = " + Properties.Settings.Default.pos_id +
                    ", token = " + MaskSecret(Properties.Settings.Default.token) + ", " +
                    $"{nameof(Properties.Settings.Default.timeout)} = {Properties.Settings.Default.timeout}, " +
                    $"{nameof(Properties.Settings.Default.close_order)} = {Properties.Settings.Default.close_order}, " +
                    "discount_type = " + Properties.Settings.Default.discount_type
                );
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings", ex);
            }
        }

        /// <summary>
        /// The secret itself is never logged. Null or "" becomes "&lt;empty&gt;", and any other
        /// value, for example "abc", becomes "&lt;set&gt;".
        /// </summary>
        private static string MaskSecret(string value) =>
            string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
    }
}
