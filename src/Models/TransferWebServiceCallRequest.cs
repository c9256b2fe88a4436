/*
 * Data-only HTTP request shape: method, header dictionary, query string and body, all unset by
 * default.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferWebServiceCallRequest
    {
        public TransferHttpMethod Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Query { get; set; }
        public string Body { get; set; }
    }
}
