/*
 * Data-only model of an email activity, holding recipients both as TransferInstance references and
 * as raw address strings, along with message text, a confirmation flag and nested attachment
 * activities.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferEmailActivity : BaseTransferActivity
    {
        public List<TransferInstance> Receivers { get; set; }
        public List<string> ReceiversEmails { get; set; }
        public string SenderName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool ConfirmBeforeSend { get; set; }
        public List<TransferSourceAttachmentActivity> AttachmentActivities { get; set; }
    }
}
