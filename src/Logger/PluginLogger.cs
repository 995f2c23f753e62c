/*
 * Writes entries to PluginContext.Log at info, warn and error level, each starting with a
 * "[className:caller]" prefix, where caller is the calling member's name supplied through
 * CallerMemberName. Overloads accept an IOrder, an IKitchenOrder, a Guid or a nullable Guid and
 * append an order tag built by the private Build helpers, with ids shortened by ToTrimString. Warn
 * and error overloads without an exception forward to the matching overload with ex set to null.
 * Warn writes the exception text into the message, while Error passes the exception to the log
 * separately.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SplitPayPlugin.ExtensionMethods;

namespace Resto.Front.Api.SplitPayPlugin.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// Fixed at construction and used as the first half of every prefix; a null value prints as
        /// an empty name, giving "[:caller]".
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>
        /// Writes the message after the prefix with no order tag, e.g. "[Sync:Run] started" for
        /// class "Sync" called from Run.
        /// </summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        /// <summary>
        /// A Guid always produces a tag, so the line ends as "message (O-1a2b..9f0e)", or is just
        /// the tag when message is null or empty.
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null id leaves the message without any tag; a value takes the same path as the Guid
        /// overload.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null order leaves the message untagged; otherwise the tag carries both the order
        /// number and the shortened id.
        /// </summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// With an empty message and no order, BuildMessageWithOrder returns an empty string, so
        /// only the prefix and a trailing space are logged.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");
        }

        /// <summary>
        /// Logs the order tag alone after the prefix; a null order leaves just the prefix.
        /// </summary>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>
        /// Works like InfoOrder for IOrder, but the tag starts with "KO #" and the kitchen order
        /// number.
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>
        /// The exception is interpolated into the text, so its ToString output, including type,
        /// message and stack trace, follows ". Ex: "; a null exception adds nothing.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            // Passing caller explicitly keeps the original caller's name; without it
            // CallerMemberName would record "WarnOrder" itself. The named ex argument selects the
            // overload that takes an exception.
            WarnOrder(message, order, ex: null, caller: caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, ex: null, caller: caller);
        }

        /// <summary>
        /// A null id reaches BuildMessageWithOrderId(string, Guid?) and is logged as the message
        /// without a tag.
        /// </summary>
        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, ex: null, caller: caller);
        }

        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, ex: null, caller: caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, ex: null, caller: caller);
        }

        /// <summary>
        /// Builds the tagged message first, then appends the exception text the same way Warn does.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Unlike Warn, the exception is handed to PluginContext.Log.Error as a separate argument
        /// rather than written into the text; a null exception uses the single-argument call.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
            }
        }

        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            // Forwards with ex set to null and the original caller name, so the entry is written
            // by the single-argument error branch.
            ErrorOrder(message, order, ex: null, caller: caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, ex: null, caller: caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, ex: null, caller: caller);
        }

        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, ex: null, caller: caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, ex: null, caller: caller);
        }

        /// <summary>
        /// Both branches log the same tagged message and differ only in whether the exception is
        /// passed along.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
            }
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
            }
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// A null id logs the plain message in either branch; the exception is handled as in the
        /// other error overloads.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {

                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// A null order returns the message as is, an empty message returns the tag alone, and
        /// anything else gives "message (tag)", e.g. "Paid" with order 7 gives "Paid (O
        /// #7-1a2b..9f0e)".
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
            {
                return message;
            }
            var orderMessage = BuildOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            if (string.IsNullOrEmpty(orderMessage))
            {
                return message;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// No null check is needed here because a Guid always yields a tag; a null or empty message
        /// returns the tag alone.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return orderMessage;
            }

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Unwraps the nullable id so both Guid overloads share one formatting path; null returns
        /// the message unchanged, which may itself be empty.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (orderId == null)
            {
                return message;
            }

            return BuildMessageWithOrderId(message, orderId.Value);
        }

        /// <summary>
        /// Follows the same rules as BuildMessageWithOrder for kitchen orders, using the "KO #" tag
        /// from BuildKitchenOrderMessage.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
            {
                return message;
            }
            var kitchenOrderMessage = BuildKitchenOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return kitchenOrderMessage;
            }

            if (string.IsNullOrEmpty(kitchenOrderMessage))
            {
                return message;
            }

            return $"{message} ({kitchenOrderMessage})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var kitchenOrderIdMessage = BuildKitchenOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return kitchenOrderIdMessage;
            }

            return $"{message} ({kitchenOrderIdMessage})";
        }

        private string BuildOrderMessage(IOrder order = null)
        {
            // The tag joins the order number with the shortened id, e.g. "O #12-1a2b..9f0e".
            return order == null ? "" : $"O #{order.Number}-{order.Id.ToTrimString()}";
        }

        /// <summary>
        /// Only the id is known here, so the tag has no number: "O-" plus the shortened id, e.g.
        /// "O-1a2b..9f0e".
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString()}";
        }

        /// <summary>
        /// Same shape as BuildOrderMessage with a "KO #" prefix; a null kitchen order gives an
        /// empty string.
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            return order == null ? "" : $"KO #{order.Number}-{order.Id.ToTrimString()}";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString()}";
        }
    }
}
