/*
 * Data-only parallel gateway node with ids, a Peer string, a name, a state, a gateway type and
 * layout text.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferWorkflowParallelGateway
    {
        public string Id { get; set; }
        public string Peer { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public TransferWorkflowState State { get; set; }

        public TransferWorkflowParallelGatewayType Type { get; set; }

        public string Layout { get; set; }
    }
}
