/*
 * A response envelope that carries an id and method, a success flag with an error code and
 * description, and untyped data and info values.
 */
namespace Resto.Front.Api.SplitPayPlugin
{
    public class Response
    {
        public object data { get; set; }
        public string id { get; set; }
        public string method { get; set; }
        public string description { get; set; }
        public bool success { get; set; }
        public string error_code { get; set; }
        public object info { get; set; }
    }    
}
