/*
 * Import variant of the base application config that adds a user list.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class ApplicationImportConfig : BaseApplicationTransferConfig
    {
        public IEnumerable<TransferUserModel> Users { get; set; }
    }
}
