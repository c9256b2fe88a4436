/*
 * Top-level transfer payload for a whole system, holding workspaces, properties, users, groups,
 * global, customization and requestor page settings, web call endpoints and applications.
 * Applications are typed as the base config, so import and export variants can both be placed
 * there.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class SystemTransferModel
    {
        public WorkspacesTransferModel Workspaces { get; set; }
        public IEnumerable<ImportPropertyModel> Properties { get; set; }
        public IEnumerable<TransferUserModel> Users { get; set; }
        public IEnumerable<GroupTransferModel> Groups { get; set; }
        public GlobalConfigurationTransferModel GlobalConfiguration { get; set; }
        public CustomizationTransferModel CustomizationConfiguration { get; set; }
        public IEnumerable<RequestorTransferModel> RequestorPagesConfiguration { get; set; }
        public IEnumerable<WebServiceEndpointTransferConfiguration> WebCallEndpointConfiguration { get; set; }
        public IEnumerable<BaseApplicationTransferConfig> Applications { get; set; }
    }
}
