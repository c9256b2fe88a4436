/*
 * Describes an import request: the uploaded file id, which parts to import, how conflicts are
 * resolved, the target workspaces and application settings; ImportError records one object that
 * failed.
 */
using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Tracker.Transfer
{
    public class ImportConfigurationModel
    {
        public string FileId { get; set; }

        public ImportConfigurationSettingsModel Settings { get; set; }

        public ImportConflictResolveType Resolve { get; set; }

        /// <summary>
        /// Holds a sequence of workspace ids, not a single one.
        /// </summary>
        public IEnumerable<string> WorkspaceId { get; set; }

        public AppConfig AppConfig { get; set; }
    }

    public class ImportConfigurationSettingsModel
    {
        public bool ImportEmailNotification { get; set; }

        public bool ImportProperties { get; set; }

        public bool ImportForm { get; set; }

        public bool ImportSecurity { get; set; }

        public bool ImportLists { get; set; }

        public bool ImportDashboards { get; set; }

        public bool ImportExportTemplates { get; set; }

        public bool ImportWorkflow { get; set; }

        public bool ImportEventTriggers { get; set; }
    }

    public class ImportError
    {
        public ImportError() { }

        /// <summary>
        /// Wraps the three values in a TransferInstance, mapping id to RelativeId and uid to
        /// PersistentId; Type and ErrorMessage stay unset until assigned.
        /// </summary>
        public ImportError(string id, string uid, string name)
        {
            TransferedObject = new TransferInstance { Name = name, RelativeId = id, PersistentId = uid };
        }

        public TransferInstance TransferedObject { get; set; }

        public TransferredObject Type { get; set; }

        public string ErrorMessage { get; set; }
    }
}
