/*
 * Data-only attachment record with an id, file uid, file name, stream id and HTTP URI.
 */
namespace Calbetro.Tracker.Transfer
{
    public class TransferAttachment
    {
        public string Id { get; set; }
        public string FileUid { get; set; }
        public string FileName { get; set; }
        public string StreamId { get; set; }
        public string HttpUri { get; set; }
    }
}
