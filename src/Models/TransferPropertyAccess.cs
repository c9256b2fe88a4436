/*
 * Data-only pairing of a property id with its access type.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferPropertyAccess
    {
        public string Id { get; set; }
        public TransferAccessType Access { get; set; }
    }
}
