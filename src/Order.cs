/*
 * Plain data holders that describe an order. An Order gathers its table ids, customer, waiter,
 * guest count, line items, classificators and totals. Its status uses the front API's OrderStatus
 * enum. Apart from Waiter's empty constructor, the types only store property values.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.SplitPayPlugin
{
    public class GuestInfo
    {
        public int count { get; set; }
    }

    public class Waiter
    {
        public Waiter() { }
        /// <summary>
        /// Nullable, so a waiter can be described without an identifier.
        /// </summary>
        public Guid? id { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
    }

    public class Customer
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        /// <summary>
        /// Nullable because a customer's birthday may be unknown.
        /// </summary>
        public DateTime? birthday { get; set; }
    }

    public class Order
    {
        public string id { get; set; }
        public List<Guid> tableIds { get; set; }
        public Customer customer { get; set; }
        public string phone { get; set; }
        /// <summary>
        /// Uses the platform's own OrderStatus enum rather than a string, unlike Item.status.
        /// </summary>
        public OrderStatus status { get; set; }
        public DateTime whenCreated { get; set; }
        public Waiter waiter { get; set; }
        public string tabName { get; set; }
        public decimal sum { get; set; }
        public decimal resultSum { get; set; }
        public decimal discount { get; set; }
        public string description { get; set; }
        public string number { get; set; }
        public GuestInfo guestInfo { get; set; }
        /// <summary>
        /// Line items use the Item type, and each Item can carry a ProductInfo.
        /// </summary>
        public List<Item> items { get; set; }
        public List<Classificator> classificators { get; set; }
        /// <summary>
        /// Typed as object, so any value can be assigned without a fixed shape.
        /// </summary>
        public object payments { get; set; }
    }

    public class Classificator
    {
        /// <summary>
        /// Both inn and result_sum are typed as object, so they accept values of any type.
        /// </summary>
        public object inn { get; set; }
        public string name { get; set; }
        public object result_sum { get; set; }
    }
}
