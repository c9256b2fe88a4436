/*
 * Data-only activity describing an attachment source: an attach type, reference and filter
 * expressions, export template names, explicit attachments, and target property and container
 * references. The lists have no initializers, so they stay null unless set.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferSourceAttachmentActivity : BaseTransferActivity
    {
        public TransferSourceAttachType AttachType { get; set; }
        public string ReferenceExpression { get; set; }
        public string FilterExpression { get; set; }
        public List<string> ExportTemplates { get; set; }
        public List<TransferAttachment> Attachments { get; set; }
        public TransferInstance TargetProperty { get; set; }
        public TransferInstance TargetContainer { get; set; }
    }
}
