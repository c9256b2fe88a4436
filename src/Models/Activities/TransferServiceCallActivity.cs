/*
 * Data-only activity for a service call, holding an endpoint reference, request and response
 * shapes, and a list of attachment activities.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferServiceCallActivity : BaseTransferActivity
    {
        public TransferInstance EndpointId { get; set; }
        public TransferWebServiceCallRequest Request { get; set; }
        public List<TransferSourceAttachmentActivity> AttachmentActivities { get; set; }
        public TransferWebServiceCallResponse Response { get; set; }
    }
}
