/*
 * Data-only user record with an id, email address and full name.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferUserModel
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
    }
}
