/*
 * Runs each plugin job end to end. A TestHost starts the server and the plugin, and the test sends
 * requests through the server as JSON text. It then reads the plugin's replies and pushes from the
 * lines the server got. Assertions also look at the terminal's orders and logged lines, and at
 * settings the plugin changed. Tests run one at a time because they share Settings.Default,
 * PluginContext and the static SplitPayPlugin.DiscountType.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SplitPayPlugin;
using Resto.Front.Api.SplitPayPlugin.Properties;
using Xunit;

namespace SplitPayPlugin.Tests
{
    /// <summary>One test a job of the plugin, from its start.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_ConnectsAnnouncesAndRegistersTheDiscountSystem()
        {
            // The constructor already waited for the getTimeout line, so the connect line, with
            // its query and Authorization header, is the first line the server got.
            using var host = new TestHost();
            Assert.Equal("connect /?pos_id=pos-1 Authorization: Bearer secret-token", host.Received[0]);
            // The announcement is the first message the plugin sends that contains getTimeout; its
            // info block carries the terminal and point of sale values checked below.
            var hello = JObject.Parse(host.WaitFor("\"getTimeout\""));
            Assert.Equal("4242", (string)hello["info"]["resto_id"]);
            Assert.Equal("Касса 1", (string)hello["info"]["pos_name"]);
            Assert.True(host.Terminal.HasLine("Notification: SplitPay: Соединение установлено"));
            // Single requires exactly one settings line, and both secrets in it must appear as
            // <set>, never as their values.
            var settingsLine = host.Terminal.Lines.Single(l => l.Contains("Current settings"));
            Assert.Contains("pin = <set>", settingsLine);
            Assert.Contains("token = <set>", settingsLine);
            Assert.DoesNotContain("secret-token", settingsLine);
            // The registered discount type takes its name from the discount_type setting that
            // TestHost writes.
            Assert.Equal("SplitPay скидка", Resto.Front.Api.SplitPayPlugin.SplitPayPlugin.DiscountType.Name);
        }

        [Fact]
        public void Start_WithServerDown_ShowsErrorAndConnectsOnceItIsUp()
        {
            // With no server, the first connect fails; Until polls because the error appears
            // asynchronously, and the same plugin must connect once the server starts.
            using var host = new TestHost(startServer: false);
            TestHost.Until(() => host.Terminal.HasLine("Error message: SplitPay: Соединение не установлено. Обратитесь к администратору"));
            host.StartServer();
            host.WaitFor("\"getTimeout\"");
            Assert.True(host.Terminal.HasLine("Notification: SplitPay: Соединение установлено"));
        }

        [Fact]
        public async Task Reconnect_AfterTheServerClosesTheSocket()
        {
            using var host = new TestHost();
            // CloseAsync ends the socket from the server side; skip: 1 waits for a second connect
            // line, and the hall plan reply shows the new socket answers.
            await host.Server.CloseAsync();
            host.WaitFor("connect /", skip: 1);
            Assert.True((bool)host.Ask("getHallPlan")["success"]);
        }

        [Fact]
        public async Task GetTimeout_SavesTheTimeoutAndSendsNoReply()
        {
            using var host = new TestHost();
            var id = Guid.NewGuid().ToString();
            // The JSON is written by hand because Ask would wait for a reply and getTimeout gets
            // none.
            await host.Server.SendAsync($"{{\"id\":\"{id}\",\"method\":\"getTimeout\",\"data\":{{\"timeout\":77}}}}");
            // Ask blocks until the ping's reply arrives, so the plugin has a round trip in which
            // to act on getTimeout before the checks.
            host.Ask("ping");
            Assert.Equal(77, Settings.Default.timeout);
            // Received holds only what the plugin sent, so a count of 0 for the id means no reply
            // went out.
            Assert.Equal(0, host.Count(id));
        }

        [Fact]
        public void GetUnpaidOrders_GivesTheTablesUnpaidOrders()
        {
            using var host = new TestHost();
            // The list of orders sits under data.data, and each entry wraps an order.
            var reply = host.Ask("getUnpaidOrders", new { table_id = TestHost.Table1 });
            var order = reply["data"]["data"].Single()["order"];
            Assert.Equal(TestHost.Order1.ToString(), (string)order["id"]);
            Assert.Equal(1100m, (decimal)order["resultSum"]);
            Assert.Equal("+79007778899", (string)order["phone"]);

            var byNumber = host.Ask("getUnpaidOrders", new { order_number = "1" });
            // The numbers 1, 2 and 5 show that an order_number search returns more than the exact
            // match, in this order.
            Assert.Equal(new[] { 1, 2, 5 }, byNumber["data"]["data"].Select(o => (int)o["order"]["number"]));
        }

        [Fact]
        public void ProcessPayment_WithADiscountCoveringTheOrder_ClosesItAndPushesItsDetails()
        {
            using var host = new TestHost();
            // Order 1 totals 1100, its resultSum in the test above, so a sum of 1000 plus a
            // discount of 100 covers it exactly.
            var reply = host.Ask("processPayment", new
            {
                order_uuid = TestHost.Order1, sum = 1000, discount = new { value = 100 }, client_email = "ivan@example.com"
            });
            Assert.True((bool)reply["success"]);
            // The reply lists the discount payment first, then the paid sum.
            Assert.Equal(new[] { 100m, 1000m }, reply["data"]["payments"].Select(p => (decimal)p["sum"]));
            Assert.Equal(OrderStatus.Closed, host.Terminal.Find(TestHost.Order1).Status);
            Assert.True(host.Terminal.HasLine("Notification: Заказ 1 - полностью оплачен"));
            // The cheque line carries the full 1100 and the e-mail from the request.
            Assert.True(host.Terminal.HasLine("Cheque: order 1, sum 1100, e-mail ivan@example.com"));
            // The discount's OnPaymentAdded log shows the order number with the trimmed id.
            Assert.True(host.Terminal.HasLine("INFO [SplitPayDiscount:OnPaymentAdded] OnPaymentAdded (O #1-0de7..0001)"));
            // getOrderDetails is a push that follows the payment, not the reply, so it is awaited
            // on its own.
            var details = JObject.Parse(host.WaitFor("\"getOrderDetails\""));
            Assert.Equal(TestHost.Order1.ToString(), (string)details["data"]["id"]);
        }

        [Fact]
        public void ProcessPayment_OfAnOrderOnTwoPointsOfSale_SplitsAndPaysEachPart()
        {
            using var host = new TestHost();
            var reply = host.Ask("processPayment", new
            {
                order_uuid = TestHost.Order2, sum = 200, discounts = new[] { new { value = 400 }, new { value = 200 } }
            });
            // Each item comes back with the INN of its point of sale, matching the name|INN pairs
            // that TestHost writes into pos_inn.
            var items = reply["data"]["items"].Select(i => $"{i["name"]}|{i["inn"]}");
            Assert.Equal(new[] { "Маргарита|7701234567", "Лимонад|7707654321" }, items);
            Assert.Equal(6, host.Terminal.Orders.Count);
            // The test takes the last terminal order as the part split off from order 2.
            var parts = new[] { host.Terminal.Find(TestHost.Order2), host.Terminal.Orders.Last() };
            Assert.All(parts, part =>
            {
                Assert.Equal(OrderStatus.Closed, part.Status);
                // Each part must close with payments that add up to exactly its own result sum.
                Assert.Equal(part.ResultSum, part.Payments.Sum(p => p.Sum));
            });
            var details = JObject.Parse(host.WaitFor("\"getOrderDetails\""));
            Assert.Equal(2, details["data"]["items"].Count());
        }

        [Fact]
        public void GetHallPlan_GivesSectionsWithTheirTables()
        {
            using var host = new TestHost();
            var plan = host.Ask("getHallPlan")["data"]["hall_plan"];
            // Sections come in the terminal's order, and the first table of the first section is
            // Table1.
            Assert.Equal(new[] { "Основной зал", "Веранда" }, plan.Select(s => (string)s["section_name"]));
            var table = plan[0]["tables"][0];
            Assert.Equal(TestHost.Table1, (string)table["table_uniq_guid"]);
            Assert.Equal(1, (int)table["table_number"]);
        }

        [Fact]
        public void GetWaiters_GivesTheWaiterOfThePhoneOrAll()
        {
            using var host = new TestHost();
            // A known phone gives its one waiter, no phone gives both waiters, and an unknown
            // phone gives error code 1001.
            var one = host.Ask("getWaiters", new { phone_number = "+79004445566" })["data"]["waiters_data"];
            Assert.Equal("Борис", (string)one.Single()["waiter_data"]["firstname"]);
            var all = host.Ask("getWaiters")["data"]["waiters_data"];
            Assert.Equal(2, all.Count());
            Assert.Equal(1001, (int)host.Ask("getWaiters", new { phone_number = "+70000000000" })["data"]["error_code"]);
        }

        [Fact]
        public void SameRequestId_GetsTheSameReplyWithoutPayingTwice_AndAnUnknownMethodIsEchoed()
        {
            using var host = new TestHost();
            var id = Guid.NewGuid().ToString();
            // The same id twice must return the stored reply text and pay once: the processed sum
            // stays 100 and order 1, at 1100, stays New.
            var first = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 100 }, id);
            var again = host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 100 }, id);
            Assert.Equal(first.ToString(), again.ToString());
            Assert.Equal(100m, host.Terminal.Find(TestHost.Order1).ProcessedPaymentsSum);
            Assert.Equal(OrderStatus.New, host.Terminal.Find(TestHost.Order1).Status);
            Assert.False(host.Terminal.HasLine("Notification: Заказ 1 - полностью оплачен"));

            // The echo- prefix gives a fresh id, so the reply is not the one stored for the
            // payment. An unknown method is answered with success, its method name and the
            // request's info.
            var echo = host.Ask("whatever", id: "echo-" + id);
            Assert.True((bool)echo["success"]);
            Assert.Equal("whatever", (string)echo["method"]);
            Assert.Equal("test", (string)echo["info"]["from"]);

            // Over 100 replies kept: the oldest goes, so the newest id again still pays nothing.
            var filler = new Websocket(null, null, null, null);
            // The loop runs 101 times, i from 0 to 100, so it goes one past the 100 replies kept.
            // The Websocket built with nulls only feeds HandleMessageAsync.
            for (var i = 0; i <= 100; i++)
                filler.HandleMessageAsync($"{{\"id\":\"fill-{i}-{id}\",\"method\":\"whatever\"}}").Wait();
            var newest = Guid.NewGuid().ToString();
            host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 100 }, newest);
            host.Ask("processPayment", new { order_uuid = TestHost.Order1, sum = 100 }, newest);
            // Two asks with the newest id pay 100 once; with the earlier 100, the processed sum is
            // 200, not 300.
            Assert.Equal(200m, host.Terminal.Find(TestHost.Order1).ProcessedPaymentsSum);
        }

        [Fact]
        public void NewOrder_IsPushedAsUnpaid()
        {
            using var host = new TestHost();
            // Opening the first new order must push it as a getUnpaidOrders message holding that
            // single order, number 7.
            host.Terminal.OpenOrder(host.Terminal.NewOrders[0]);
            var push = JObject.Parse(host.WaitFor("\"Новый заказ\""));
            Assert.Equal("getUnpaidOrders", (string)push["method"]);
            Assert.Equal(7, (int)push["data"]["data"].Single()["number"]);
        }

        [Fact]
        public void PaymentSystem_CallbacksLog_AndAddingItByHandIsRefused()
        {
            // Neither server nor plugin runs; only PluginContext and the settings are set, so
            // SplitPayDiscount is called directly.
            using var host = new TestHost(startServer: false, startPlugin: false);
            var discount = new SplitPayDiscount();
            var order = PluginContext.Operations.GetOrderById(TestHost.Order1);
            discount.PaySilently(5, order, null, Guid.Empty, null, null, null, null);
            discount.ReturnPaymentSilently(5, TestHost.Order1, Guid.Empty, Guid.Empty, null, null, null, null);
            Assert.True(host.Terminal.HasLine("INFO [SplitPayDiscount:PaySilently] PaySilently on sum: 5 (O #1-0de7..0001)"));
            // ReturnPaymentSilently gets only an order id, so its log line has no order number,
            // unlike PaySilently's.
            Assert.True(host.Terminal.HasLine("INFO [SplitPayDiscount:ReturnPaymentSilently] ReturnPaymentSilently on sum: 5 (O-0de7..0001)"));
            var refused = Assert.Throws<Resto.Front.Api.Exceptions.PaymentActionFailedException>(() =>
                discount.CollectData(TestHost.Order1, Guid.Empty, null, null, null, null));
            Assert.Equal("Нельзя добавлять вручную", refused.Message);
        }

        [Fact]
        public void SetType_AddsChangesAndDeletesThePaymentOfTheType()
        {
            using var host = new TestHost(startServer: false, startPlugin: false);
            var cash = host.Terminal.PaymentTypes.Single(t => t.Name == "Наличные");
            decimal[] Sums() => host.Terminal.Find(TestHost.Order1).Payments.Where(p => p.Type == cash).Select(p => p.Sum).ToArray();

            // Each call sets the single cash payment to the given sum: 300, then 500 replaces it
            // rather than adding, and 0 removes it.
            Websocket.SetType(cash, TestHost.Order1, 300, 0, 1100, PluginContext.Operations);
            Assert.Equal(new[] { 300m }, Sums());
            Websocket.SetType(cash, TestHost.Order1, 500, 0, 1100, PluginContext.Operations);
            Assert.Equal(new[] { 500m }, Sums());
            Websocket.SetType(cash, TestHost.Order1, 0, 0, 1100, PluginContext.Operations);
            Assert.Empty(Sums());
        }

        [Fact]
        public void Dispose_ClosesTheSocketAndEndsTheReceiveLoop()
        {
            // No using here: the plugin is disposed by hand first, and the server at the end.
            var host = new TestHost();
            host.Plugin.Dispose();
            host.WaitFor("disconnect");
            TestHost.Until(() => host.Terminal.HasLine("INFO [Websocket:ReceiveNativeTaskAsync] Task canceled"));
            // Dispose clears the static DiscountType.
            Assert.Null(Resto.Front.Api.SplitPayPlugin.SplitPayPlugin.DiscountType);
            host.Terminal.OpenOrder(host.Terminal.NewOrders[0]);
            // After 6.5 s, there is still one connect line and no push: a disposed plugin neither
            // reconnects nor reacts to a new order.
            Thread.Sleep(6500);
            Assert.Equal(1, host.Count("connect /"));
            Assert.Equal(0, host.Count("Новый заказ"));
            host.Server.Dispose();

            // Disposed after a failed first connect: the closed socket throws on close, and the
            // loop must still end without connecting to a server that comes up later.
            using var down = new TestHost(startServer: false);
            TestHost.Until(() => down.Terminal.HasLine("Error message: SplitPay: Соединение не установлено. Обратитесь к администратору"));
            down.Plugin.Dispose();
            // The server comes up only after Dispose, and the count of 0 shows the ended loop
            // never reached it.
            down.StartServer();
            TestHost.Until(() => down.Terminal.HasLine("INFO [Websocket:ReceiveNativeTaskAsync] Task canceled"));
            Assert.Equal(0, down.Count("connect /"));
        }

        [Fact]
        public void PingNative_EndsWhenItsTokenIsCancelled()
        {
            using var host = new TestHost(startServer: false, startPlugin: false);
            // The Websocket is built directly against a port on which nothing listens.
            var socket = new Websocket($"ws://127.0.0.1:{host.Port}/", "pos-1", "uid", "token");
            using var source = new CancellationTokenSource();
            Exception ended = null;
            // PingNative runs on its own thread so that a hang shows up as a failed Join, not a
            // stuck test.
            var loop = new Thread(() => { try { socket.PingNative(source.Token); } catch (Exception ex) { ended = ex; } });
            loop.Start();
            source.Cancel();
            Assert.True(loop.Join(TimeSpan.FromSeconds(5)));
            // Cancelling right after the start must end the loop within 5 seconds with an
            // OperationCanceledException or a subtype of it.
            Assert.IsAssignableFrom<OperationCanceledException>(ended);
        }
    }
}
