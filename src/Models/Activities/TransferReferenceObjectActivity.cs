/*
 * Data-only activity holding a reference expression, a target property and an action type, plus a
 * nested list of base activities, so activities can form a tree.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferReferenceObjectActivity : BaseTransferActivity
    {
        public string ReferenceExpression { get; set; }
        public TransferInstance TargetProperty { get; set; }
        public TransferActionType ActionType { get; set; }
        public List<BaseTransferActivity> Activities { get; set; }
    }
}
