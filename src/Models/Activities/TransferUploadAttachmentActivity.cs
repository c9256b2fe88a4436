/*
 * Data-only activity grouping a list of attachment source activities, which is null unless
 * assigned.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferUploadAttachmentActivity : BaseTransferActivity
    {
        public List<TransferSourceAttachmentActivity> Sources { get; set; }
    }
}
