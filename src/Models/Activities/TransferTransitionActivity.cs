/*
 * Data-only activity holding a single TransferInstance reference to a transition.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferTransitionActivity : BaseTransferActivity
    {
        public TransferInstance Transition { get; set; }
    }
}
