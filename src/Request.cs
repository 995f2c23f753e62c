/*
 * Describes a request envelope: an id, a method name, an untyped info value and a RequestBody. The
 * body carries table and order identifiers, contact details, a sum, a timeout and discount
 * amounts.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.SplitPayPlugin
{
    public class Request
    {
        public string id { get; set; }
        public string method { get; set; }
        public RequestBody data { get; set; }
        public object info { get; set; }
    }

    
    public class RequestBody
    {
        public string table_id { get; set; }
        public string order_uuid { get; set; }
        public string order_number { get; set; }
        public string client_email { get; set; }
        public decimal sum { get; set; }
        public string phone_number { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// A single discount value. The list below holds several values, each wrapped in a
        /// DiscountSplit.
        /// </summary>
        public DiscountSplit discount { get; set; }
        public List<DiscountSplit> discounts { get; set; }
    }

    public class DiscountSplit
    {
        public decimal value { get; set; }
    }
}
