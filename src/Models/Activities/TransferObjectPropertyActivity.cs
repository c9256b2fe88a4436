/*
 * Data-only activity that names a target property, an action type and a value expression.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferObjectPropertyActivity : BaseTransferActivity
    {
        public TransferInstance TargetProperty { get; set; }
        public TransferActionType ActionType { get; set; }
        public string ValueExpression { get; set; }
    }
}
