/*
 * Describes one order line: product reference, quantities, prices, discount, VAT and result sum,
 * plus descriptive fields and an untyped combo value. It holds data only and has no logic.
 */
namespace Resto.Front.Api.SplitPayPlugin
{
    public class Item
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// A newly constructed item has the status "Added" until something assigns another value.
        /// </summary>
        public string status { get; set; } = "Added";
        public decimal vat { get; set; }
        public decimal resultSum { get; set; }
        public decimal amount { get; set; }
        public string description { get; set; }
        public decimal base_price { get; set; }
        public decimal price { get; set; }
        public decimal discount { get; set; }
        public string thumb { get; set; }
        public string inn { get; set; }
        public ProductInfo product { get; set; }
        public bool isDiscountable { get; set; }
        public object comboInformation { get; set; }
    }
}
