/*
 * Data-only trigger tying an action and a data type to a field, an event name and an expression.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferTrigger
    {
        public string Id { get; set; }
        public TransferTriggerAction Action { get; set; }
        public string Field { get; set; }
        public string Event { get; set; }
        public TransferPropertyDataType DataType { get; set; }
        public string Expression { get; set; }
    }
}
