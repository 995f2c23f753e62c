/*
 * Minimal product reference held by an Item: an identifier and a name.
 */
using System;

namespace Resto.Front.Api.SplitPayPlugin
{
    public class ProductInfo
    {
        public Guid id { get; set; }
        public string name { get; set; }
    }
}
