/*
 * Shared shape of one application's transfer payload: its platform config, email notification
 * settings, export templates, workflow, form layout, security roles, lists, properties and event
 * triggers. The import and export types derive from it to add users or binary streams.
 */
using System.Collections.Generic;
using Calbetro.Platform.DomainModel;

namespace Calbetro.Tracker.Transfer
{
    public class BaseApplicationTransferConfig
    {
        public AppConfig Config { get; set; }

        public EmailNotificationSettingsModel EmailNotifications { get; set; }

        public IEnumerable<TransferExportTemplateModel> ExportTemplates { get; set; }
        public TransferWorkflowConfiguration Workflow { get; set; }
        public FormLayout Form { get; set; }
        /// <summary>
        /// Security roles are untyped dictionaries keyed by string, so their fields are not checked
        /// at compile time.
        /// </summary>
        public IEnumerable<IDictionary<string, object>> SecurityRoles { get; set; }
        public List<DatasetSettings> Lists { get; set; }
        public IEnumerable<ImportPropertyModel> Properties { get; set; }
      
        public IEnumerable<EventTriggerTransferModel> EventTriggers { get; set; }
    }
}
