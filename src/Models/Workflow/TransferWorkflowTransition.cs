/*
 * Data-only workflow transition whose endpoints are plain strings, given twice as Source/Target
 * and SourceUid/TargetUid. It carries the same auto-fill, notification, validator and web call
 * lists as events, plus an Actors list of strings.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferWorkflowTransitionConfiguration
    {
        public string Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string SourceUid { get; set; }
        public string TargetUid { get; set; }
        public List<TransferTrigger> AutoFillFields { get; set; }
        public List<TransferCustomNotification> CustomNotifications { get; set; }
        public List<TransferValidationRule> Validators { get; set; }
        public List<string> Actors { get; set; }
        public List<TransferWebServiceCall> WebServiceCalls { get; set; }
    }
}
