/*
 * Data-only notification used by workflow events and transitions, holding a send condition,
 * recipients as id strings and raw emails, sender, subject, body and a confirm flag. Its
 * attachment settings combine a from-item flag with export template names, plus explicit
 * attachment records.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferCustomNotification
    {
        public string Id { get; set; }

        public string SendCondition { get; set; }

        public List<string> Receivers { get; set; }
        public List<string> ReceiversEmails { get; set; }

        public string SenderName { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool ConfirmBeforeSend { get; set; }

        public bool AddAttachmentFromItem { get; set; }

        public List<string> ItemExportTemplates { get; set; }
       
        public List<TransferAttachment> Attachments { get; set; }
    }
}
