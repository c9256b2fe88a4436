/*
 * Data-only transition rule: a transition id, an expression and an integer order.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferTransitionRule
    {
        public string Id { get; set; }
        public string Transition { get; set; }
        public string Expression { get; set; }
        public int Order { get; set; }
    }
}
