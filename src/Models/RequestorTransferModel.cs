/*
 * Carries a requestor's qualified id, persistent uid, title, description and the applications it
 * refers to, as transfer instances.
 */
using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Tracker.Transfer
{
    public class RequestorTransferModel
    {
        public QName Id { get; set; }

        public string UId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public List<TransferInstance> Applications { get; set; }
    }
}
