/*
 * Checks the single rules the jobs depend on. Most tests call plugin members directly, with the
 * host's terminal in PluginContext and no server or plugin running. Request paths go through Ask
 * with a running host. Error codes, descriptions and log lines are matched exactly as the plugin
 * writes them, mostly by prefix.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.SplitPayPlugin;
using Resto.Front.Api.SplitPayPlugin.ExtensionMethods;
using Resto.Front.Api.SplitPayPlugin.Helpers;
using Resto.Front.Api.SplitPayPlugin.Properties;
using Xunit;

namespace SplitPayPlugin.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ConvertToOrder_ListsProductsModifiersCompoundsAndDeletedItems_WithTheInnOfThePointOfSale()
        {
            using var host = new TestHost(startServer: false, startPlugin: false);
            // The kitchen name is passed in, so every item takes the kitchen's INN from pos_inn.
            var order = Websocket.ConvertToOrder(PluginContext.Operations.GetOrderById(TestHost.Order1), "Кухня");
            Assert.Equal(
                new[] { "Маргарита Added", "Сыр Added", "Маргарита Removed", "Пепперони (половина) Added", "Сыр Added", "Четыре сыра (половина) Added" },
                order.items.Select(i => $"{i.name} {i.status}"));
            Assert.All(order.items, i => Assert.Equal("7701234567", i.inn));
            Assert.Equal(20m, order.items[0].vat);
            Assert.Equal("Иван", order.customer.name);
            Assert.Equal("Анна", order.waiter.name);
            var classificator = order.classificators.Single();
            // A single classificator holds the kitchen's INN and name with the order total of
            // 1100.
            Assert.Equal(("7701234567", "Кухня", 1100m), ((string)classificator.inn, classificator.name, (decimal)classificator.result_sum));
        }

        [Fact]
        public void Credentials_ComeFromThePinSetting_AndABlankPinIsRefused()
        {
            using var host = new TestHost(startServer: false, startPlugin: false);
            // The pin of 1234 that TestHost set gives credentials, while a pin of only a space
            // throws.
            Assert.NotNull(CredentialsHelper.GetCredentials());
            Settings.Default["pin"] = " ";
            Assert.Throws<AuthenticationException>(() => CredentialsHelper.GetCredentials());

            var cash = host.Terminal.PaymentTypes.Single(t => t.Name == "Наличные");
            // With the blank pin still set, SetType adds no payment and logs an error with the
            // trimmed order id instead of throwing.
            Websocket.SetType(cash, TestHost.Order1, 300, 0, 1100, PluginContext.Operations);
            Assert.Empty(host.Terminal.Find(TestHost.Order1).Payments);
            Assert.Contains(host.Terminal.Lines, l => l.StartsWith("ERROR [Websocket:SetType] Error on set payment type (O-0de7..0001)"));
        }

        [Fact]
        public void ToTrimString_KeepsFourCharsEachSide_OrTheWholeIdOutOfRange()
        {
            // By default, four characters are kept on each side of the 36-character id.
            Assert.Equal("0de7..0001", TestHost.Order1.ToTrimString());
            // Asking for 18 per side would need all 36 characters, so the whole id comes back; 0
            // does the same.
            Assert.Equal(TestHost.Order1.ToString(), TestHost.Order1.ToTrimString(18));
            Assert.Equal(TestHost.Order1.ToString(), TestHost.Order1.ToTrimString(0));
        }

        [Fact]
        public void LogExceptions_LogsEachInnerExceptionOfAFaultedTaskOnly()
        {
            using var host = new TestHost(startServer: false, startPlugin: false);
            Task.CompletedTask.LogExceptions();
            // A completed task logs nothing, while WhenAll of two faulted tasks logs one line per
            // inner exception; Until polls since the lines may come later.
            Task.WhenAll(Task.FromException(new Exception("first")), Task.FromException(new Exception("second"))).LogExceptions();
            TestHost.Until(() => host.Terminal.Lines.Count(l => l.StartsWith("ERROR [Extensions:LogExceptions] Unhandled exception in background task: System.Exception")) == 2);
        }

        [Fact]
        public void GetUnpaidOrders_Errors()
        {
            using var host = new TestHost();
            int Code(object data) => (int)host.Ask("getUnpaidOrders", data)["data"]["error_code"];
            // A table id that is not a Guid gives 2005, an unknown Guid 2002, the fourth table
            // 2003, and "0" for both fields 2006.
            Assert.Equal(2005, Code(new { table_id = "table-1" }));
            Assert.Equal(2002, Code(new { table_id = Guid.NewGuid().ToString() }));
            Assert.Equal(2003, Code(new { table_id = "7ab1e000-0000-0000-0000-000000000004" }));
            Assert.Equal(2006, Code(new { table_id = "0", order_number = "0" }));
        }

        [Fact]
        public void ProcessPayment_OfAClosedOrder_GivesItWhenPaidBySplitPayOnly()
        {
            using var host = new TestHost();
            // Closed order 3 is given back with its number, while closed order 4 gets a failure
            // described as already closed.
            var ours = host.Ask("processPayment", new { order_uuid = "0de70000-0000-0000-0000-000000000003", sum = 10 });
            Assert.Equal(3, (int)ours["data"]["number"]);
            var theirs = host.Ask("processPayment", new { order_uuid = "0de70000-0000-0000-0000-000000000004", sum = 10 });
            Assert.False((bool)theirs["success"]);
            Assert.Equal("Заказ уже закрыт", (string)theirs["description"]);
        }

        [Fact]
        public void ProcessPayment_Refusals()
        {
            using var host = new TestHost();
            // A non-Guid id and an unknown Guid both give 3001.
            Assert.Equal(3001, (int)host.Ask("processPayment", new { order_uuid = "order-1", sum = 10 })["data"]["error_code"]);
            Assert.Equal(3001, (int)host.Ask("processPayment", new { order_uuid = Guid.NewGuid(), sum = 10 })["data"]["error_code"]);
            var email = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 10, client_email = "ivan.example.com" });
            Assert.StartsWith("Ошибка: Некорректный формат электронной почты", (string)email["description"]);
            // Order 1 totals 1100, so 1101 is refused, and so is 1100 plus a discount of 100,
            // which makes 1200.
            var over = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 1101 });
            Assert.StartsWith("Ошибка: Превышение суммы оплаты", (string)over["description"]);
            var overWithDiscount = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 1100, discount = new { value = 100 } });
            Assert.StartsWith("Ошибка: Превышение суммы оплаты", (string)overWithDiscount["description"]);
            // Order 5 is refused as blocked, and the terminal shows the error.
            var blocked = host.Ask("processPayment", new { order_uuid = "0de70000-0000-0000-0000-000000000005", sum = 10 });
            Assert.Equal("OrderBlocked", (string)blocked["error_code"]);
            Assert.True(host.Terminal.HasLine("Error message: SplitPay - заказ заблокирован. Необходимо выйти из заказа."));

            // Each TestHost writes payment_type again, so this unknown type does not carry into
            // other tests. Here it gives 3000 and adds no payment.
            Settings.Default["payment_type"] = "Нет такого типа";
            var refused = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 10 });
            Assert.Equal(3000, (int)refused["data"]["error_code"]);
            Assert.Empty(host.Terminal.Find(TestHost.Order1).Payments);
        }

        [Fact]
        public void ProcessPayment_OfPartOfAnOrderOnTwoPointsOfSale_ClosesNoUnpaidPart_AndSplitsItAgainLater()
        {
            using var host = new TestHost();
            Assert.True((bool)host.Ask("processPayment", new { order_uuid = TestHost.Order2, sum = 200 })["success"]);
            // Paying 200 alone leaves both parts open and raises no fully paid notice.
            Assert.All(new[] { host.Terminal.Find(TestHost.Order2), host.Terminal.Orders.Last() }, part => Assert.NotEqual(OrderStatus.Closed, part.Status));
            Assert.DoesNotContain(host.Terminal.Lines, l => l.EndsWith("полностью оплачен"));

            // The waiter adds a drink to the kitchen part; the next payment splits it again.
            host.Terminal.Find(TestHost.Order2).Products.Add(new ProductItem { Product = host.Terminal.Products.Single(p => p.Name == "Лимонад") });
            // The next 300 closes order 2's part, while the part last added to the terminal stays
            // open.
            Assert.True((bool)host.Ask("processPayment", new { order_uuid = TestHost.Order2, sum = 300 })["success"]);
            Assert.Equal(OrderStatus.Closed, host.Terminal.Find(TestHost.Order2).Status);
            Assert.NotEqual(OrderStatus.Closed, host.Terminal.Orders.Last().Status);
        }

        [Fact]
        public void Cheque_IsPushedOnlyForOrdersPaidBySplitPayWithEveryPaymentProcessed()
        {
            using var host = new TestHost();
            var ops = PluginContext.Operations;
            var types = host.Terminal.PaymentTypes;
            // Order 1 is paid in cash, and order 2 by the SplitPay type with its second argument
            // false; neither may lead to a getOrderDetails push.
            ops.AddExternalPaymentItem(1100, true, null, null, types.Single(t => t.Name == "Наличные"), ops.GetOrderById(TestHost.Order1), null);
            ops.PayOrder(ops.GetOrderById(TestHost.Order1), true, null, null);
            ops.AddExternalPaymentItem(800, false, null, null, types.Single(t => t.Name == "SplitPay"), ops.GetOrderById(TestHost.Order2), null);
            ops.PayOrder(ops.GetOrderById(TestHost.Order2), true, null, null);
            // The ping's round trip gives the plugin time to push before the count.
            host.Ask("ping");
            Assert.Equal(0, host.Count("getOrderDetails"));
        }
    }
}
