/*
 * Pairs a group's id with its name for transfer.
 */
namespace Calbetro.Tracker.Transfer
{
    public class GroupTransferModel
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
