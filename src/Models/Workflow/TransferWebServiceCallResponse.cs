/*
 * Response handling shape: a list of parse rules, an expected status code and a transition
 * reference used on failure. The parse rule type maps a path to a field by a parse method.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferWebServiceCallResponse
    {
        public List<TransferParseRule> ParseRules { get; set; }
        /// <summary>
        /// Left unset, the expected code is 0.
        /// </summary>
        public int ExpectedStatusCode { get; set; }
        public TransferInstance TransitionOnFail { get; set; }
    }

    public class TransferParseRule
    {
        public TransferParseMethod Method { get; set; }
        public TransferInstance Field { get; set; }
        public string Path { get; set; }
    }
}
