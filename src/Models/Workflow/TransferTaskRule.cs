/*
 * Data-only task rule with auto-fill triggers, possible assignee strings and an assignment-rules
 * flag. Its subtasks are of the same type, so rules nest into a tree.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferTaskRule
    {
        public string Id { get; set; }
        public List<TransferTrigger> AutoFillFields { get; set; }
        public List<string> PossibleAssignees { get; set; }
        public bool EnableTaskAssignmentRules { get; set; }
        public List<TransferTaskRule> Subtasks { get; set; }
    }
}
