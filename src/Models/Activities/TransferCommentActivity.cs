/*
 * Data-only model pairing the base activity with one string ValueExpression.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferCommentActivity : BaseTransferActivity
    {
        public string ValueExpression { get; set; }
    }
}
