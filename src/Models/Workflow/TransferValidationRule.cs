/*
 * Data-only validation rule: id, description, expression and the error message text.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferValidationRule
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Expression { get; set; }
        public string ErrorMessage { get; set; }
    }
}
