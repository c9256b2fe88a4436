/*
 * Data-only web service call step with ids, an endpoint named both by Endpoint and EndpointUid, a
 * name, a condition, and request and response shapes.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferWebServiceCall
    {
        public string Id { get; set; }
        public string Uid { get; set; }
        public string Endpoint { get; set; }
        public string EndpointUid { get; set; }
        public string Name { get; set; }
        public string Condition { get; set; }

        public TransferWebServiceCallRequest Request { get; set; }
        public TransferWebServiceCallResponse Response { get; set; }
    }
}
