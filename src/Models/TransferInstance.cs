namespace Calbetro.Tracker.Transfer
{
    public class TransferInstance
    {
        public string RelativeId { get; set; }

        /// <summary>
        /// Global (persistent) identifier. Must be used in case of import/export operations and configurations import/export ONLY
        /// </summary>
        public string PersistentId { get; set; }

        /// <summary>
        /// Name travels with the ids, and nothing in this type keeps it in step with them.
        /// </summary>
        public string Name { get; set; }
    }
}
