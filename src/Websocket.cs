/*
 * Bridges a SplitPay-style payment server and the POS terminal over one client WebSocket.
 * InitAsync connects and starts ReceiveNativeTaskAsync, which gathers text frames into whole
 * messages and hands each one to HandleMessageAsync. HandleMessageAsync switches on the request
 * method, reads or changes orders through PluginContext.Operations, and sends back a JSON Response
 * through Send. Replies are cached by request id, so a repeated request gets the stored answer
 * instead of being run again. SendOrderPaid and SendOrderCreated push order events the server did
 * not ask for. ConvertToOrder and GetOrderItems turn front orders into the wire Order shape, and
 * CombineOrders links the parts of a split order to that path.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.SplitPayPlugin.Helpers;
using Resto.Front.Api.SplitPayPlugin.Logger;
using Resto.Front.Api.SplitPayPlugin.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.SplitPayPlugin
{

    /// <summary>
    /// One instance owns one socket connection and its reconnect loop. The reply cache and the
    /// item-to-INN cache are static, so every instance in the process shares them.
    /// </summary>
    public class Websocket : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Websocket));

        /// <summary>
        /// Replaced with a fresh ClientWebSocket on every InitAsync call, and the old one is
        /// disposed first on the reconnect paths. Every send and receive path reads this field, so
        /// they always use the current connection.
        /// </summary>
        private ClientWebSocket ws_native;
        /// <summary>
        /// One token source lasts for the whole life of the instance and is not recreated on
        /// reconnect. Only Dispose cancels it, and that ends the receive loop, PingNative and
        /// pending sends.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();
        private List<string> tableIds = new List<string>();

        string server;
        string pos_id;
        string token;
        /// <summary>
        /// Used only by PingNative, which adds it to its reconnect URL as license_uid. The token is
        /// sent as a Bearer header, and pos_id goes into both URLs.
        /// </summary>
        string license_id;
        Uri uri;
        /// <summary>
        /// Static cache from order item id to INN, filled by GetInn(id, name). Once an item has an
        /// INN, later conversions reuse it whatever point-of-sale name they pass.
        /// </summary>
        private static Dictionary<Guid, string> order_items_inns = new Dictionary<Guid, string>();

        /// <summary>
        /// Maps order id strings to combined orders built by CombineOrders, or to null for parts of
        /// a split order. It also serves as the lock object shared by CombineOrders and
        /// SendOrderPaid.
        /// </summary>
        Dictionary<string, Order> orders = new Dictionary<string, Order>();

        /// <summary>
        /// Only stores the connection settings and does not connect. InitAsync must run before
        /// anything can be sent. Until then ws_native is null, and the send methods only log an
        /// error from their catch blocks.
        /// </summary>
        public Websocket(string server, string pos_id, string license_id, string token)
        {
            _logger.Info("Start socket");
            this.server = server;
            this.pos_id = pos_id;
            this.token = token;
            this.license_id = license_id;
        }

        /// <summary>
        /// Opens a new connection, asks the server for its timeout, and then starts the receive
        /// loop. It is also the reconnect entry point: ReceiveNativeTaskAsync calls it again after
        /// a close or an error and then ends its own loop.
        /// </summary>
        internal async Task<bool> InitAsync()
        {
            _logger.Info("Init start");
            try
            {
                ws_native = new ClientWebSocket();

                _logger.Info("Authorization header is set");
                // Must be set before ConnectAsync, because request headers are only sent in the
                // opening handshake.
                ws_native.Options.SetRequestHeader("Authorization", "Bearer " + token);

                // 64 KB receive and send buffers, the same size as the segment
                // ReceiveNativeTaskAsync allocates for each read.
                ws_native.Options.SetBuffer(65536, 65536);
                // Sends WebSocket keep-alive pings every 10 seconds so idle connections are not
                // dropped silently.
                ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                // Adds pos_id as the query string, so server must be a ws or wss address without a
                // query of its own.
                uri = new Uri(
                    String.Format("{0}?pos_id={1}",
                        server,
                        pos_id));

                _logger.Info(String.Format("GET to URL: {0}", uri));
                await ws_native.ConnectAsync(uri, source.Token);

                _logger.Info("Connected");
                PluginContext.Operations.AddNotificationMessage("SplitPay: Соединение установлено", "SplitPay", null);

                // The server's reply comes back as a getTimeout message. HandleMessageAsync stores
                // its data.timeout in the settings and does not answer it. The info block
                // identifies the restaurant and the terminal name, and restaurant_uid is sent
                // blank.
                var request = new Request
                {
                    id = Guid.NewGuid().ToString(),
                    data = new RequestBody { },
                    method = "getTimeout",
                    info = new
                    {
                        restaurant_uid = "",
                        resto_id = PluginContext.Operations.GetHostRestaurant().CrmId,
                        pos_name = PluginContext.Operations.GetHostTerminal()?.Name
                    }
                };

                string text = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                // Send only writes when the state is Open, which is normally true right after a
                // successful ConnectAsync.
                Send(text);

                _logger.Info(String.Format("WebSocket State: {0}", ws_native.State));
            }
            catch (Exception ex)
            {
                // A failed connect is logged and shown on the terminal but not rethrown. Control
                // still goes on to start the receive loop below.
                _logger.Error("Error on init websocket", ex);
                PluginContext.Operations.AddErrorMessage("SplitPay: Соединение не установлено. Обратитесь к администратору", "SplitPay", null);
            }

            try
            {
                // Started without awaiting, so InitAsync returns at once. It runs even after a
                // failed connect. The loop then sees a socket that is neither Open nor Connecting
                // and calls InitAsync again after about six seconds: the 5 second sleep plus the 1
                // second finally sleep.
                ReceiveNativeTaskAsync(source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on start receiving messages", ex);
            }
            // Always returns true, whether or not the connection was made.
            return true;
        }

        /// <summary>
        /// Blocking watchdog meant to run on its own thread. Every 30 seconds it starts a reconnect
        /// if the socket is not open, and it only stops when the token is cancelled.
        /// </summary>
        public void PingNative(CancellationToken token)
        {
            while (true)
            {
                // Sits outside the inner try, so cancellation escapes the loop as
                // OperationCanceledException instead of being swallowed by the empty catch.
                token.ThrowIfCancellationRequested();
                try
                {
                    // The connect is started but not awaited, so its result is not checked here.
                    // This URL also carries license_uid, unlike the one built in InitAsync.
                    if (ws_native.State != WebSocketState.Open)
                        ws_native.ConnectAsync(new Uri(String.Format("{0}?pos_id={1}&license_uid={2}",
                            server,
                            pos_id,
                            license_id)), source.Token);
                    Thread.Sleep(30000);
                }
                catch { }

            }
        }

        /// <summary>
        /// Reads frames until cancellation or until it hands control to a new InitAsync. Messages
        /// are handled one at a time and in arrival order, because each HandleMessageAsync call is
        /// awaited before the next receive.
        /// </summary>
        public async Task ReceiveNativeTaskAsync(CancellationToken token)
        {
            _logger.Info("Start ReceiveNativeTaskAsync");
            // Collects the text of one logical message across several frames. It is cleared only
            // after a frame with EndOfMessage has been handled.
            string str = "";
            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    _logger.Info(String.Format("Socket state: {0}", ws_native.State));
                    // While a handshake is still in progress, continue skips the receive. The
                    // finally block still sleeps, so the state is polled once per second.
                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }

                    // A new 64 KB segment is made on each pass. Longer messages arrive as several
                    // receives, and their text is joined in str.
                    ArraySegment<byte> bytesReceived = new ArraySegment<byte>(new byte[65536]);

                    // Any state other than Open or Connecting, such as Closed or Aborted, leads to
                    // a reconnect. Dispose, wait 5 seconds, then start InitAsync, which makes a
                    // new socket and a new receive loop.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        ws_native.Dispose();
                        Thread.Sleep(5000);
                        _logger.Info("Reconnect");
                        InitAsync().LogExceptions();
                        // This loop must end here, because InitAsync has started its own receive
                        // loop on the new socket.
                        break;
                    }

                    if (ws_native.State == WebSocketState.Open)
                    {
                        var result = await ws_native.ReceiveAsync(bytesReceived, token);
                        _logger.Info(String.Format("Result type: {0}", result.MessageType));
                        // A close frame from the server is handled like a dropped connection:
                        // dispose, wait, reconnect, and end this loop.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            ws_native.Dispose();
                            Thread.Sleep(5000);
                            _logger.Info("Reconnect");
                            InitAsync().LogExceptions();
                            break;
                        }
                        // Only text frames are collected. Binary frames are read and thrown away.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // Only the first result.Count bytes of the buffer hold this frame's
                            // data.
                            str += Encoding.UTF8.GetString(bytesReceived.Take(result.Count).ToArray());

                            _logger.Info("Response: " + str);
                            // Handling is awaited, so the next frame is not read until this
                            // message's reply has been produced.
                            if (result.EndOfMessage)
                            {
                                await this.HandleMessageAsync(str);
                                str = "";
                            }
                        }

                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, from Dispose or the token passed in, ends the loop without a
                    // reconnect.
                    _logger.Info("Task canceled");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other receive or handling failure is treated as a lost connection and
                    // triggers the same reconnect path.
                    _logger.Error("Error on receive message", ex);
                    ws_native.Dispose();
                    Thread.Sleep(5000);
                    _logger.Info("Reconnect");
                    InitAsync().LogExceptions();
                    break;
                }
                finally
                {
                    // Runs after every pass, including continue and break. A reconnect therefore
                    // waits 6 seconds in total, and at most one frame is read per second.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Parses one server request, runs the matching operation once per request id, and sends
        /// the reply. Only getTimeout gets no reply. Errors inside the operation become failed
        /// replies with an error code. Errors outside it, such as unparsable JSON, are only logged
        /// and nothing is sent.
        /// </summary>
        public async Task HandleMessageAsync(string text)
        {
            try
            {
                _logger.Info("Handle message: " + text);

                // The JSON is expected to have the Request shape: id, method, data and info. A
                // message that does not parse throws here and ends up in the outer catch, so no
                // reply is sent.
                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<Request>(text);

                // Stays true for normal results and for business errors that end with break, such
                // as 2002 or 3001. Only caught exceptions clear it, so a request that threw can be
                // sent again with the same id and run again.
                bool cache_response = true;

                // The default reply echoes id, method and info and reports success. A method the
                // switch does not know therefore gets a successful reply with no data, and that
                // reply is cached.
                var response = new Response
                {
                    id = request.id,
                    method = request.method,
                    success = true,
                    info = request.info
                };

                // A request id that has already been handled gets the stored reply without running
                // the switch again. This keeps a repeated processPayment from adding the same
                // payment twice.
                if (response_cache.ContainsKey(request.id))
                {
                    response = response_cache[request.id];
                }
                else
                    try
                        {
                    // Each case fills in response and ends with break. After the switch the reply
                    // is cached (unless an exception cleared the flag), serialized and sent.
                    switch (request.method)
                        {
                            case "getTimeout":
                                {
                                    // Stores the server-supplied timeout in the user settings and
                                    // saves it at once.
                                    Settings.Default.timeout = request.data.timeout;
                                    Settings.Default.Save();
                                    break;
                                }

                            case "getUnpaidOrders":
                                {
                                    // order_number only takes part in the presence check below.
                                    // The order filter uses table_id alone.
                                    string table_id = request.data.table_id;
                                    string order_number = request.data.order_number;

                                    // 02.09.2020 - В запросе на сервер кассой однажды приходил table_id=0
                                    if (table_id == "0")
                                        table_id = null;
                                    if (order_number == "0")
                                        order_number = null;

                                    // 02.09.2020 - Полное отсутствие аргументов
                                    if (String.IsNullOrEmpty(table_id) && String.IsNullOrEmpty(order_number))
                                        throw new System.Exception("Не указан стол или заказ");

                                    // 02-09-2020 - Если идентификатор стола указан не в виде GUID
                                    // Смотрим в корзину:
                                    // Текст: "Некорректный идентификатор:"
                                    // Код: 2005 
                                    if (!String.IsNullOrEmpty(table_id) && !Guid.TryParse(table_id, out _))
                                        {
                                            // The error reply ends the case through break. It is
                                            // then cached and sent like any normal result.
                                            response.success = false;
                                            response.description = "Некорректный идентификатор: Неверный идентификатор стола";
                                            response.data = new
                                            {
                                                error_code = 2005
                                            };
                                            break;
                                        }

                                    // Table ids are compared as strings made by Guid.ToString(),
                                    // which is lowercase with hyphens. A table_id that parses as a
                                    // GUID but is written another way, for example in uppercase,
                                    // is not found and gets 2002.
                                    var tables = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Id.ToString() ?? "").ToList();

                                    // 02.09.2020 - Стол указан и указан неверной
                                    // Смотрим в корзину:
                                    // Текст: "Некорректный идентификатор:"
                                    // Код: 2002
                                    if (!String.IsNullOrEmpty(table_id) && !tables.Any(x => x == table_id))
                                        {
                                            response.success = false;
                                            response.description = "Некорректный идентификатор: Неверный идентификатор стола";
                                            response.data = new
                                            {
                                                error_code = 2002
                                            };
                                            break;
                                        }

                                    // An order stays in the list only while it is not fully paid,
                                    // that is while ProcessedPaymentsSum differs from ResultSum.
                                    // With no table_id, unpaid orders from every table are
                                    // returned.
                                    var orders = PluginContext.Operations.GetOrders(false, false)
                                        // игнорируем доставки и заказы любых статусов, кроме New и Bill
                                        .Where(a => !(a is IDeliveryOrder) && (a.Status == OrderStatus.New || a.Status == OrderStatus.Bill))
                                        .Where(a => string.IsNullOrEmpty(table_id) || a.Tables.FirstOrDefault(b => (b.Id.ToString() ?? "") == table_id) != null)
                                        .Where(x => x.ProcessedPaymentsSum != x.ResultSum)
                                        .ToList();

                                    // 08.09.2020 - Если на столе нет заказов то выдаем ошибку с кодом 2003
                                    if (orders.Count == 0)
                                    {
                                        response.success = false;
                                        response.description = "Неоплаченные заказы по указанному столу не найдены";
                                        response.data = new
                                        {
                                            error_code = 2003
                                        };
                                        break;
                                    }

                                    // Reply shape is data: { data: [ { order: ... }, ... ] }, one
                                    // wrapper object per order.
                                    response.data = new
                                    {
                                        data = orders.Select(a => new
                                        {
                                            order = ConvertToOrder(a)
                                        }).ToList()
                                    };
                                    break;
                                }
                            case "processPayment":
                                {
                                    // Adds a card-style payment of data.sum and an optional
                                    // discount payment to an order, splitting it between cash
                                    // registers first when the front requires it. Fully paid
                                    // orders are then closed when the close_order setting is on.
                                    _logger.Info(String.Format("ProcessPayment request for order uuid: {0}", request.data.order_uuid));
                                    string order_uuid = request.data.order_uuid;

                                    // Guid.Empty is only a starting value. Any path that goes on
                                    // past the check below has a parsed id.
                                    Guid orderId = Guid.Empty;
                                    // 02.09.2020 - Нет заказа или гуид имеет неверный формат
                                    // Смотрим в корзину:
                                    // Текст: "Некорректный идентификатор:"
                                    // Код: 3001
                                    if (String.IsNullOrEmpty(order_uuid) || !Guid.TryParse(order_uuid, out orderId))
                                    {
                                        response.data = new
                                        {
                                            error_code = 3001
                                        };
                                        response.success = false;
                                        response.description = "Некорректный идентификатор " +
                                            request.data.order_uuid + ": Заказ не найден";
                                        break;
                                    }

                                    // TryGetOrderById gives null for an unknown id, which is
                                    // reported with the same 3001 reply as a malformed id.
                                    var Order = PluginContext.Operations.TryGetOrderById(orderId);

                                    // 02.09.2020 - Нет заказа или гуид имеет неверный формат
                                    // Смотрим в корзину:
                                    // Текст: "Некорректный идентификатор:"
                                    // Код: 3001
                                    if (Order == null)
                                    {
                                        response.data = new
                                        {
                                            error_code = 3001
                                        };
                                        response.success = false;
                                        response.description = "Некорректный идентификатор " +
                                            request.data.order_uuid + ": Заказ не найден";
                                        break;
                                    }

                                    _logger.InfoOrder("ProcessPayment", Order);

                                    // Both payment types are found by the names stored in the
                                    // settings. The closed-order branch reads payment_type.Id, so
                                    // a missing payment type there throws, and the generic handler
                                    // turns that into error 2006.
                                    var payment_type = PluginContext.Operations.GetPaymentTypes()
                                            .FirstOrDefault(a => a.Name == Settings.Default.payment_type);
                                    var discount_type = PluginContext.Operations.GetPaymentTypes()
                                            .FirstOrDefault(a => a.Name == Settings.Default.discount_type);

                                    // Reply data used when data.sum is zero or less: no payment is
                                    // added and an empty object is returned.
                                    response.data = new Object { };
                                    // Выдаем данные для закрытого заказа
                                    if (Order.Status == OrderStatus.Closed)
                                    {
                                        // A closed order is reported as paid only if one of its
                                        // payments uses the configured payment type. Otherwise
                                        // this request is refused.
                                        var p = Order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id);
                                        // Если он закрыт нашей системой оплаты то кладем его в ответ
                                        if (p != null)
                                        {
                                            // The CardNumber of payments made by this handler
                                            // holds the point-of-sale name (see the payment items
                                            // below), so it is passed to ConvertToOrder as the POS
                                            // name for the INN lookup.
                                            response.data = ConvertToOrder(Order, (p.AdditionalData as CardPaymentItemAdditionalData)?.CardNumber);
                                        }
                                        // Если он закрыт не нами то жалуемся
                                        else
                                        {
                                            // The order was closed with other payment types. The
                                            // refusal is cached for this request id like any other
                                            // break result.
                                            response.success = false;
                                            response.description = "Заказ уже закрыт";
                                            _logger.InfoOrder("Already paid order: " +
                                                Newtonsoft.Json.JsonConvert.SerializeObject(Order, new Newtonsoft.Json.JsonSerializerSettings
                                                {
                                                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                                                }), Order);
                                        }
                                        break;
                                    }

                                    // Any non-empty address without "@" throws. The generic
                                    // handler then replies with 2006 and, because the method is
                                    // processPayment, also shows the message on the terminal.
                                    if (!String.IsNullOrEmpty(request.data.client_email) && !request.data.client_email.Contains("@"))
                                    {
                                        // 02.09.2020 - "Некорректный формат электронной почты"
                                        throw new System.Exception("Ошибка: Некорректный формат электронной почты " +
                                            request.data.client_email);
                                    }

                                    ChequeAdditionalInfo additional_data = null;

                                    if (!String.IsNullOrEmpty(request.data.client_email))
                                    {
                                        // Passed to PayOrder when the order is closed, so the
                                        // receipt can be sent to the client's email.
                                        additional_data = new ChequeAdditionalInfo(true, null, request.data.client_email, null);
                                    }

                                    // A single data.discount takes priority over the
                                    // data.discounts list. For example, discount 50 with a list of
                                    // [20, 30] gives 50, and no discount with the list [20, 30]
                                    // also gives 50 (their sum).
                                    decimal discountValue = 0;
                                    if (request.data.discounts != null || request.data.discount != null)
                                    {
                                        var discount = request.data.discount;
                                        discountValue = (discount != null ? discount.value : request.data.discounts?.Sum(x => x.value) ?? 0);
                                        _logger.InfoOrder(String.Format("Add discount: {0}", discountValue), Order);
                                    }

                                    // 02.09.2020 - Если оплата больше чем итого
                                    // Выдаем такую ошибку
                                    if (Order.ProcessedPaymentsSum + request.data.sum + discountValue > Order.ResultSum)
                                    {
                                        // For example, ResultSum 1000, already paid 300, sum 600
                                        // and discount 150 give 1050, which is more than 1000, so
                                        // nothing is added and the refusal is cached.
                                        response.success = false;
                                        response.description = "Ошибка: Превышение суммы оплаты в заказе " + request.data.order_uuid;
                                        break;
                                    }

                                    // The lifted comparison is false when data is null or the sum
                                    // is zero or negative, so no payment is made in those cases.
                                    if (request.data?.sum > 0)
                                    {
                                        // The front reports whether the order must first be split
                                        // between cash registers and which point of sale the
                                        // payment belongs to. That point of sale's name is stored
                                        // as the card number below.
                                        var splitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(Order);
                                        // Сплитуем для случай когда оплата делается на второй кассе
                                        if (splitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitRequired)
                                        {
                                            // Each part of the split gets its own discount and
                                            // card payments. Its converted form is collected so
                                            // the parts can be reported as one order.
                                            var splitedOrders = PluginContext.Operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(orderId), Websocket.GetCredentials());
                                            var list = new List<Order>();
                                            foreach (var o in splitedOrders)
                                            {
                                                // Reset for each part, so the card amount below only
                                                // subtracts the discount added to this part.
                                                decimal paymentSum = 0;
                                                if(discountValue > 0)
                                                {
                                                    // The discount never covers a whole part: at least 1
                                                    // is left for the card payment. With parts of 600
                                                    // and 400 and a discount of 150, the first part
                                                    // takes min(150, 599) = 150 and nothing is left for
                                                    // the second.
                                                    paymentSum = Math.Min(discountValue, o.ResultSum - 1);
                                                    // Добавляем платеж
                                                    PluginContext.Operations.AddExternalPaymentItem(
                                                        paymentSum,
                                                        true,
                                                        null,
                                                        null,
                                                        discount_type,
                                                        PluginContext.Operations.GetOrderById(o.Id),
                                                        Websocket.GetCredentials());
                                                    discountValue -= paymentSum;
                                                }
                                                _logger.InfoOrder(String.Format("AddExternalPaymentItem, result sum: {0}", o.ResultSum), o);
                                                // o is the snapshot from before the discount was
                                                // added, so paymentSum is subtracted by hand.
                                                // Continuing the example with sum 850: the first
                                                // part gets min(850, 600 - 0 - 150) = 450, and the
                                                // second gets min(400, 400) = 400.
                                                var paymentItem = PluginContext.Operations.AddExternalPaymentItem(
                                                        Math.Min(request.data.sum, o.ResultSum - o.ProcessedPaymentsSum - paymentSum),
                                                        true,
                                                        new CardPaymentItemAdditionalData { CardNumber = splitResult.PointOfSale?.Name },
                                                        null,
                                                        payment_type,
                                                        PluginContext.Operations.GetOrderById(o.Id),
                                                        Websocket.GetCredentials());
                                                _logger.InfoOrder("PayOrder", o);
                                                // The sum still to pay goes down by the amount
                                                // actually recorded, and the next part is charged
                                                // from what remains.
                                                request.data.sum -= paymentItem.Sum;
                                                var order = PluginContext.Operations.GetOrderById(o.Id);
                                                // Each part is converted with its own point-of-sale
                                                // name, so its items can pick up that register's
                                                // INN.
                                                list.Add(ConvertToOrder(order, PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name));
                                            }
                                            // Builds one combined order for the reply and records
                                            // in this.orders which part will report the payment
                                            // later (see CombineOrders).
                                            response.data = CombineOrders(Order, list);
                                            foreach (var o in splitedOrders)
                                            {
                                                var order = PluginContext.Operations.GetOrderById(o.Id);
                                                // Parts that are still not fully paid stay open.
                                                if (order.ProcessedPaymentsSum != order.ResultSum)
                                                    continue;
                                                // With close_order off, fully paid parts are left
                                                // open on the terminal, but the paid notice below is
                                                // still shown.
                                                if (Settings.Default.close_order)
                                                    try
                                                    {
                                                        PluginContext.Operations.PayOrder(order, true, Websocket.GetCredentials(), additional_data);
                                                    }
                                                    catch(Exception ex)
                                                    {
                                                        _logger.ErrorOrder("Error on pay order", order, ex);
                                                    }
                                                PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " - полностью оплачен", "SplitPay", null);
                                            }
                                            break;
                                        }
                                        _logger.InfoOrder(String.Format("AddExternalPaymentItem, result sum: {0}", Order.ResultSum), Order);
                                        // Without a split, the whole discount goes in as one
                                        // payment of the discount type.
                                        if (discountValue > 0)
                                        {
                                            // Добавляем платеж
                                            PluginContext.Operations.AddExternalPaymentItem(
                                                discountValue,
                                                true,
                                                null,
                                                null,
                                                discount_type,
                                                PluginContext.Operations.GetOrderById(Order.Id),
                                                Websocket.GetCredentials());
                                        }
                                        // Order is still the snapshot from before the discount, so
                                        // the discount just added is counted by hand before the
                                        // card payment of the full data.sum.
                                        if (Order.ProcessedPaymentsSum + discountValue <= Order.ResultSum)
                                        {
                                            // Добавляем платеж
                                            PluginContext.Operations.AddExternalPaymentItem(
                                                request.data.sum,
                                                true,
                                                new CardPaymentItemAdditionalData { CardNumber = splitResult.PointOfSale?.Name },
                                                null,
                                                payment_type,
                                                PluginContext.Operations.GetOrderById(orderId),
                                                Websocket.GetCredentials());
                                        }
                                        // Fetched again so that the completeness check sees both
                                        // new payments.
                                        Order = PluginContext.Operations.GetOrderById(Order.Id);
                                        // Проверяем закрывать ли заказ
                                        if (Order.ProcessedPaymentsSum == Order.ResultSum)
                                        {
                                            _logger.InfoOrder("PayOrder", Order);
                                            // Closing is optional and its failure is only logged.
                                            // The payments already added stay in place and the
                                            // reply still reports the order.
                                            if (Settings.Default.close_order)
                                                try
                                                {
                                                    PluginContext.Operations.PayOrder(Order, true, Websocket.GetCredentials(), additional_data);
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger.ErrorOrder("Error on pay order", Order, ex);
                                                }
                                            PluginContext.Operations.AddNotificationMessage("Заказ " + Order.Number + " - полностью оплачен", "SplitPay", null);
                                        }
                                        // The reply is the fresh order state, with the
                                        // point-of-sale name used for the INN lookup.
                                        response.data = ConvertToOrder(PluginContext.Operations.GetOrderById(orderId), splitResult.PointOfSale?.Name);

                                    }
                                    break;
                                }
                            case "getHallPlan":
                                {
                                    // Lists every section with its tables' GUIDs and numbers, in
                                    // the same string form getUnpaidOrders compares table_id
                                    // against.
                                    response.data = new
                                    {
                                        hall_plan = PluginContext.Operations.GetRestaurantSections().Select(a => new
                                        {
                                            section_name = a.Name,
                                            tables = a.Tables.Select(b => new { table_uniq_guid = b.Id.ToString(), table_number = b.Number })
                                        })
                                    };
                                    break;
                                }
                            case "getWaiters":
                                {
                                    // With a phone_number, only users whose CellPhone equals it
                                    // exactly are kept. Without one, all users returned by the
                                    // front are listed.
                                    var waiters = PluginContext.Operations.GetUsers(false /* ignore dismissed */)
                                        .Where(x => String.IsNullOrEmpty(request.data.phone_number) || x.CellPhone == request.data.phone_number)
                                        .Select(a => new { waiter_data = new { id = a.Id, firstname = a.Name, phone = a.CellPhone } });

                                    // Error 1001 is also given when no phone filter was sent and
                                    // the user list is empty.
                                    if (waiters.Count() == 0)
                                    {
                                        response.success = false;
                                        response.description = "Официант с указанным номером телефона не найден";
                                        response.data = new
                                        {
                                            error_code = 1001
                                        };
                                    }
                                    else
                                    {
                                        response.description = "Список официантов получен";
                                        response.data = new { waiters_data = waiters };
                                    }
                                    break;
                                }
                        }
                        }
                        catch(OperationCanceledException)
                        {
                            // Not cached, so the same request id can be retried. The reply is sent
                            // as it stood when the cancellation happened.
                            cache_response = false;
                            _logger.Info("Task canceled");
                        }
                        catch (PaymentActionFailedException ex)
                        {
                            // Failures reported by the front's payment actions become error 3000
                            // with the front's message, and are also shown on the terminal.
                            cache_response = false;
                            _logger.Error("Payment action failed", ex);
                            response.success = false;
                            response.description = ex.Message;
                            response.data = new
                            {
                                error_code = 3000
                            };
                            PluginContext.Operations.AddErrorMessage("SplitPay - ошибка оплаты. " + ex.Message, "SplitPay", null);
                        }
                        catch (EntityAlreadyInUseException ex)
                        {
                            // The order is open for editing somewhere else. The reply adds a
                            // top-level error_code "OrderBlocked" next to data.error_code 3000,
                            // and the terminal tells the user to leave the order.
                            cache_response = false;
                            _logger.Error("Order is blocked", ex);
                            response.success = false;
                            response.description = "Заказ заблокирован";
                            response.error_code = "OrderBlocked";
                            response.data = new
                            {
                                error_code = 3000
                            };
                            PluginContext.Operations.AddErrorMessage("SplitPay - заказ заблокирован. Необходимо выйти из заказа.", "SplitPay", null);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including the validation exceptions thrown above,
                            // becomes error 2006 with the exception text as its description.
                            cache_response = false;
                            if (request.method == "processPayment")
                            {
                                PluginContext.Operations.AddErrorMessage("SplitPay: " + ex.Message, "SplitPay", null);
                            }
                            _logger.Error("Error on handle message", ex);
                            response.success = false;
                            response.description = ex.Message;
                            response.data = new
                            {
                                error_code = 2006
                            };
                        }
                        finally
                        {
                            _logger.Info("Finally HandleMessage");
                            // Only the switch path reaches this finally block. Replayed replies
                            // are not added again.
                            if (cache_response)
                            {
                                response_cache.Add(request.id, response);
                                // Не даем словарю ответов разрастись, но последние ответы храним
                                if (response_cache.Count > 100)
                                {
                                    // Keeps the cache to about 100 entries by removing the first
                                    // key in the cache's key order each time the count passes 100.
                                    response_cache.Remove(response_cache.Keys.FirstOrDefault());
                                }
                            }
                        }
                // Null members such as an unset description or error_code are left out of the
                // JSON.
                var stringResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response,
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                    });
                _logger.Info("Response: " + stringResponse);
                // The getTimeout message is the server's reply to the request InitAsync sends, so
                // answering it is not needed.
                if(request.method != "getTimeout")
                    Send(stringResponse);
            }
            catch(Exception ex)
            {
                // Reached when parsing, the cache lookup, serialization or sending fails. No reply
                // goes out, and the receive loop goes on.
                _logger.Error("Error on handle message", ex);
            }
        }

        /// <summary>
        /// Builds one order from the converted parts of a split, with the items and classificators
        /// of all the parts, and records it under the first part's id. Every other part id maps to
        /// null, so SendOrderPaid later reports the combined order once. orders_result must not be
        /// empty.
        /// </summary>
        private Order CombineOrders(IOrder order, List<Order> orders_result)
        {
            lock (this.orders)
            {
                var result = ConvertToOrder(order);
                result.items.Clear();
                result.classificators.Clear();
                foreach (var item in orders_result)
                {
                    result.items.AddRange(item.items);
                    result.classificators.AddRange(item.classificators);
                    this.orders[item.id] = null;
                }
                // Written after the loop has set every part to null, so the first part ends up
                // holding the combined order.
                this.orders[orders_result.FirstOrDefault().id] = result;

                return result;
            }
        }

        /// <summary>
        /// Makes the order's payment of the given type equal to sum, within the min and max limits,
        /// through one edit session. Zero removes an existing payment, a nonzero sum changes it or
        /// creates it, and zero with no existing payment does nothing. Failures are logged and not
        /// rethrown.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            try
            {
                var currency = PluginContext.Operations.GetHostRestaurant().Currency;

                var order = PluginContext.Operations.GetOrderById(orderId);

                _logger.InfoOrder(String.Format("Set type {0}: {1}", type?.Name, sum), order);

                // The order is read through PluginContext.Operations, while the changes go through
                // the operations parameter passed in.
                IEditSession editSession = operations.CreateEditSession();
                var payed_payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
                if (payed_payment != null)
                {
                    // A sum of zero removes an existing payment of this type instead of setting it
                    // to zero.
                    if (sum == 0)
                    {
                        _logger.InfoOrder("Delete type " + payed_payment.Type.Name, order);
                        editSession.DeletePaymentItem(payed_payment, order);
                    }
                    else
                    {
                        _logger.InfoOrder("Change type " + payed_payment.Type.Name, order);
                        editSession.ChangePaymentItemSum(sum, min, max, payed_payment, order);
                    }
                    operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials());
                }
                else if(sum != 0)
                {
                    _logger.InfoOrder("Add type " + type.Name, order);
                    // The new payment is created and then given its sum and limits in the same
                    // session, so both steps go in with one SubmitChanges call.
                    var payment = editSession.AddPaymentItem(sum, null, type, order, null);
                    editSession.ChangePaymentItemSum(sum, min, max, payment, order);
                    operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials());
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on set payment type", orderId, ex);
            }
        }

        /// <summary>
        /// Writes one text message if the socket is open. Otherwise the message is dropped and a
        /// warning is logged. The send is not awaited, so LogExceptions is what reports its
        /// failures.
        /// </summary>
        public void Send(string text)
        {
            try
            {
                _logger.Info("Request: " + text);
                if (ws_native.State == WebSocketState.Open)
                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                else
                    _logger.Warn(String.Format("WebSocket is not open, message is not sent. State: {0}", ws_native.State));
            }
            catch(System.Net.WebException ex)
            {
                _logger.Error("WebException on request", ex);
                // A WebException may carry an HTTP response whose body explains the failure, so
                // the body is read and logged.
                var stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    using(var reader = new StreamReader(stream))
                    {
                        _logger.Error("WebException response: " + reader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex);
            }
        }

        /// <summary>
        /// Shared by the payment calls in HandleMessageAsync. It only forwards to
        /// CredentialsHelper.
        /// </summary>
        public static ICredentials GetCredentials()
        {
            return CredentialsHelper.GetCredentials();
        }

        /// <summary>
        /// Maps a front order to the wire Order. discount is FullSum minus ResultSum, so FullSum
        /// 1000 and ResultSum 900 give 100. pos selects the INN lookup for the items. Only the
        /// first linked customer and that customer's main phone are used.
        /// </summary>
        public static Order ConvertToOrder(IOrder a, string pos = null)
        {
            // Looks up the customer for each linked id but keeps only the first. With no
            // customers, customer and phone stay null.
            var client = a.CustomerIds.Select(x => PluginContext.Operations.GetClientById(x)).FirstOrDefault();
            var order = new Order
            {
                id = a.Id.ToString(),
                tableIds = a.Tables.Select(x => x.Id).ToList(),
                customer = client != null ? new Customer
                {
                    id = client.Id,
                    name = client.Name,
                    surname = client.Surname,
                    birthday = client.BirthDate
                } : null,
                phone = client != null && client.Phones.FirstOrDefault(x => x.IsMain) != null ? client.Phones.FirstOrDefault(x => x.IsMain).Value : null,
                status = a.Status,
                whenCreated = a.OpenTime,
                waiter = new Waiter
                {
                    id = a.Waiter?.Id,
                    name = a.Waiter?.Name,
                    phone = a.Waiter?.CellPhone
                },
                tabName = a.TabName,
                sum = a.FullSum,
                resultSum = a.ResultSum,
                discount = a.FullSum - a.ResultSum,
                description = a.Comment,
                number = a.Number.ToString(),
                guestInfo = new GuestInfo
                {
                    count = a.EstimatedGuestsCount
                },
                items = GetOrderItems(a.Items, pos),
                classificators = new List<Classificator>(),
                payments = a.Payments.Select(x => new { id = x.Type.Id, name = x.Type.Name, sum = x.Sum })
            };
            // Adds exactly one classificator per converted order. It takes its INN from the first
            // item, or null when there are no items. Its sum is the order's full sum before
            // discounts.
            order.classificators.Add(new Classificator
            {
                inn = order.items.FirstOrDefault()?.inn,
                name = pos,
                result_sum = order.sum
            });
            return order;
        }

        /// <summary>
        /// Classifies an order as delivery, banquet or table order. Delivery is checked first, so a
        /// delivery order is never reported as a banquet.
        /// </summary>
        private static string GetOrderType(IOrder a)
        {
            if (a is IDeliveryOrder)
                return "delivery";
            else if (a.IsBanquetOrder)
                return "banquet";
            else
                return "table-order";
        }

        /// <summary>
        /// Flattens an order's root items into one list: each product is followed by its modifiers,
        /// and each compound item by its components and their modifiers. Unit price is ResultSum
        /// divided by Amount, so an item with Amount 0 makes the decimal division throw.
        /// </summary>
        public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items, string pos = null)
        {
            var result = new List<Item>();
            foreach (var rootItem in items)
            {
                if (rootItem is IOrderProductItem)
                {
                    var a = rootItem as IOrderProductItem;
                    // For example, Price 200, Amount 2 and ResultSum 360 give price 180 and
                    // discount 20 per unit. Deleted items stay in the list with status "Removed".
                    result.Add(new Item
                    {
                        id = a.Id.ToString(),
                        name = a.Product.Name,
                        vat = a.TaxPercent ?? 0,
                        product = new ProductInfo
                        {
                            id = a.Product.Id,
                            name = a.Product.Name
                        },
                        resultSum = a.ResultSum,
                        amount = a.Amount,
                        description = a.Product.Description,
                        base_price = a.Price,
                        price = a.ResultSum / a.Amount,
                        discount = a.Price - a.ResultSum / a.Amount,
                        inn = GetInn(a.Id) ?? GetInn(a.Id, pos),
                        status = rootItem.Deleted ? "Removed" : "Added",
                    });
                    // Assigned modifiers come right after their product and use their own Amount
                    // and ResultSum.
                    foreach (var value in a.AssignedModifiers)
                    {
                        result.Add(new Item
                        {
                            id = value.Id.ToString(),
                            name = value.Product.Name,
                            vat = value.TaxPercent ?? 0,
                            product = new ProductInfo
                            {
                                id = value.Product.Id,
                                name = value.Product.Name
                            },
                            resultSum = value.ResultSum,
                            amount = value.Amount,
                            description = value.Product.Description,
                            base_price = value.Price,
                            price = value.ResultSum / value.Amount,
                            discount = value.Price - value.ResultSum / value.Amount,
                            inn = GetInn(value.Id) ?? GetInn(value.Id, pos),
                            status = value.Deleted ? "Removed" : "Added",
                        });
                    }
                }
                else if (rootItem is IOrderCompoundItem)
                {
                    var a = rootItem as IOrderCompoundItem;

                    // Components of a compound item use the compound's Amount rather than an
                    // amount of their own, and its Deleted flag for their status.
                    if (a.PrimaryComponent != null)
                    {
                        result.Add(new Item
                        {
                            id = a.PrimaryComponent.Id.ToString(),
                            name = a.PrimaryComponent.Product.Name,
                            vat = a.PrimaryComponent.TaxPercent ?? 0,
                            product = new ProductInfo
                            {
                                id = a.PrimaryComponent.Product.Id,
                                name = a.PrimaryComponent.Product.Name
                            },
                            resultSum = a.PrimaryComponent.ResultSum,
                            amount = a.Amount,
                            description = a.PrimaryComponent.Product.Description,
                            base_price = a.PrimaryComponent.Price,
                            price = a.PrimaryComponent.ResultSum / a.Amount,
                            discount = a.PrimaryComponent.Price - a.PrimaryComponent.ResultSum / a.Amount,
                            inn = GetInn(a.PrimaryComponent.Id) ?? GetInn(a.PrimaryComponent.Id, pos),
                            status = a.Deleted ? "Removed" : "Added",
                        });
                        // Modifiers of the primary component follow it. Their own Amount and
                        // Deleted flag are used.
                        if (a.PrimaryComponent.Modifiers.Count > 0)
                            foreach (var value in a.PrimaryComponent.Modifiers)
                            {
                                result.Add(new Item
                                {
                                    id = value.Id.ToString(),
                                    name = value.Product.Name,
                                    vat = value.TaxPercent ?? 0,
                                    product = new ProductInfo
                                    {
                                        id = value.Product.Id,
                                        name = value.Product.Name
                                    },
                                    resultSum = value.ResultSum,
                                    amount = value.Amount,
                                    description = value.Product.Description,
                                    base_price = value.Price,
                                    price = value.ResultSum / value.Amount,
                                    discount = value.Price - value.ResultSum / value.Amount,
                                    inn = GetInn(value.Id) ?? GetInn(value.Id, pos),
                                    status = value.Deleted ? "Removed" : "Added",
                                });
                            }
                    }

                    // The secondary component is handled like the primary one, followed by its own
                    // modifiers.
                    if (a.SecondaryComponent != null)
                    {
                        result.Add(new Item
                        {
                            id = a.SecondaryComponent.Id.ToString(),
                            name = a.SecondaryComponent.Product.Name,
                            vat = a.SecondaryComponent.TaxPercent ?? 0,
                            product = new ProductInfo
                            {
                                id = a.SecondaryComponent.Product.Id,
                                name = a.SecondaryComponent.Product.Name
                            },
                            resultSum = a.SecondaryComponent.ResultSum,
                            amount = a.Amount,
                            description = a.SecondaryComponent.Product.Description,
                            base_price = a.SecondaryComponent.Price,
                            price = a.SecondaryComponent.ResultSum / a.Amount,
                            discount = a.SecondaryComponent.Price - a.SecondaryComponent.ResultSum / a.Amount,
                            inn = GetInn(a.SecondaryComponent.Id) ?? GetInn(a.SecondaryComponent.Id, pos),
                            status = a.Deleted ? "Removed" : "Added",
                        }); if (a.SecondaryComponent.Modifiers.Count > 0)
                            foreach (var value in a.SecondaryComponent.Modifiers)
                            {
                                result.Add(new Item
                                {
                                    id = value.Id.ToString(),
                                    name = value.Product.Name,
                                    vat = value.TaxPercent ?? 0,
                                    product = new ProductInfo
                                    {
                                        id = value.Product.Id,
                                        name = value.Product.Name
                                    },
                                    resultSum = value.ResultSum,
                                    amount = value.Amount,
                                    description = value.Product.Description,
                                    base_price = value.Price,
                                    price = value.ResultSum / value.Amount,
                                    discount = value.Price - value.ResultSum / value.Amount,
                                    inn = GetInn(value.Id) ?? GetInn(value.Id, pos),
                                    status = value.Deleted ? "Removed" : "Added",
                                });
                            }
                    }

                    // Common modifiers of the compound item are added last and get no status
                    // value, so it is left out of the JSON.
                    foreach (var value in a.CommonModifiers)
                    {
                        result.Add(new Item
                        {
                            id = value.Id.ToString(),
                            name = value.Product.Name,
                            vat = value.TaxPercent ?? 0,
                            product = new ProductInfo
                            {
                                id = value.Product.Id,
                                name = value.Product.Name
                            },
                            resultSum = value.ResultSum,
                            amount = value.Amount,
                            description = value.Product.Description,
                            base_price = value.Price,
                            price = value.ResultSum / value.Amount,
                            discount = value.Price - value.ResultSum / value.Amount,
                            inn = GetInn(value.Id) ?? GetInn(value.Id, pos),
                        });
                    }
                }
                else
                {
                    // Item types other than products and compounds are logged and left out of the
                    // result.
                    _logger.Info(String.Format("Unsupported order root item type: {0}, id: {1}", rootItem.GetType().FullName, rootItem.Id));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the INN cached for this item, or null if none has been found yet.
        /// </summary>
        private static string GetInn(Guid id)
        {
            if (order_items_inns.ContainsKey(id))
                return order_items_inns[id];
            return null;
        }

        /// <summary>
        /// Finds the INN for a point-of-sale name in the pos_inn setting and caches it for this
        /// item. A null or empty name gives null without looking.
        /// </summary>
        private static string GetInn(Guid id, string name)
        {
            if (String.IsNullOrEmpty(name))
                return null;
            _logger.Info("Check pos name: " + name.Trim().ToLower());
            foreach (var pair in Settings.Default.pos_inn)
            {
                // Each pos_inn entry is read as name|inn. The names are compared trimmed and in
                // lower case, so an entry " Bar |123" matches the name "bar" and gives "123".
                _logger.Info("Check in array for: " + pair.Split('|')[0].Trim().ToLower());
                if (pair.Split('|')[0].Trim().ToLower() == name.Trim().ToLower())
                {
                    // The first matching entry wins. The cache then returns it for this item id on
                    // every later call.
                    order_items_inns.Add(id, pair.Split('|')[1]);
                    _logger.Info("Found: " + pair.Split('|')[1]);
                    return pair.Split('|')[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Pushes a paid order to the server as a getOrderDetails message. If CombineOrders has
        /// run, the stored combined order is sent for the first part and nothing is sent for the
        /// other parts.
        /// </summary>
        internal void SendOrderPaid(IOrder order, string name)
        {
            lock(this.orders)
            {
                // A stored entry takes priority. Orders not in the map are converted on the spot
                // with the given point-of-sale name.
                var a = orders.ContainsKey(order.Id.ToString()) ? orders[order.Id.ToString()] : ConvertToOrder(order, name);

                // Null here means the order is a non-first part of a split whose combined order is
                // reported under the first part.
                if (a == null)
                    return;

                // Each push gets a new random id, so the server cannot mistake it for a reply to
                // one of its own requests.
                var obj = new Response
                {
                    id = Guid.NewGuid().ToString(),
                    success = true,
                    description = "Оплаченный заказ",
                    method = "getOrderDetails",
                    data = a
                };
                _logger.InfoOrder("SendOrderPaid", order);
                var text = Newtonsoft.Json.JsonConvert.SerializeObject(obj, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
                _logger.Info("Request: " + text);
                try
                {
                    // The push is dropped if the socket is not open. Unlike Send, no warning is
                    // logged in that case.
                    if (ws_native.State == WebSocketState.Open)
                        ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder("Error on send order paid", order, ex);
                }
            }
        }

        /// <summary>
        /// Pushes a newly created order to the server as an unsolicited getUnpaidOrders message.
        /// The order is converted without a point-of-sale name, so only INNs already cached for its
        /// items are filled in.
        /// </summary>
        internal void SendOrderCreated(IOrder entity)
        {
            var a = ConvertToOrder(entity);

            if (a == null)
                return;

            // Here data.data holds the orders directly, not wrapped in { order: ... } objects as
            // in the reply to getUnpaidOrders.
            var obj = new Response
            {
                id = Guid.NewGuid().ToString(),
                success = true,
                description = "Новый заказ",
                method = "getUnpaidOrders",
                data = new
                {
                    data = new List<Order>
                    {
                        a
                    }
                }
            };
            _logger.InfoOrder("SendOrderCreated", entity);
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(obj, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
            _logger.Info("Request: " + text);
            try
            {
                if (ws_native.State == WebSocketState.Open)
                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on send order created", entity, ex);
            }
        }

        /// <summary>
        /// Static, so every instance shares one reply cache keyed by request id. HandleMessageAsync
        /// adds to it and trims it.
        /// </summary>
        public static OrderedDictionary<string, Response> response_cache = new OrderedDictionary<string, Response>();

        /// <summary>
        /// Starts a normal close of the socket and then cancels the shared token source. That stops
        /// the receive loop, PingNative and any send still running.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The close is started but not awaited. The null check covers an instance where
                // InitAsync never ran.
                ws_native?.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on dispose websocket", ex);
            }
            finally
            {
                // In finally, so cancellation happens even when starting the close throws.
                source.Cancel();
            }
        }
    }
}
