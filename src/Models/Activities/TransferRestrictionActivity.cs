/*
 * Data-only activity carrying a restriction's description, failure text and expression, plus a
 * TransferInstance reference to a rule.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferRestrictionActivity : BaseTransferActivity
    {
        public string RestrictionDescription { get; set; }
        public string RestrictionFailText { get; set; }
        public string RestrictionExpression { get; set; }
        public TransferInstance RestrictionRule { get; set; }
    }
}
