/*
 * Packages one application (a container plus its prototype) into a zip archive and rebuilds it
 * from such an archive. Export collects the prototype's workflow, form, properties, lists, export
 * templates, event triggers, security roles, notification settings and binary streams into a
 * SystemApplicationExport, which a helper writes into the archive together with the account list.
 * Import reads each archive entry into an ApplicationImportConfig, with sections gated by the
 * import settings, and then applies it in one transaction. During import, a TransferContext is
 * built first and stored on the request context; later steps read its maps of users, properties,
 * persistent uids, transitions and export template ids. Imported objects are matched to existing
 * ones by persistent uid, and local ids are rewritten wherever the archive's ids differ from this
 * system's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calbetro.Common;
using Calbetro.Platform.Core;
using Calbetro.Platform.DomainModel;
using Calbetro.Platform.Infrastructure;
using Calbetro.Logics;
using Calbetro.Tracker.Core.Workflow;
using Calbetro.Tracker.DomainModel;
using Ionic.Zip;
using Ionic.Zlib;
using Newtonsoft.Json;
using CustomNotification = Calbetro.Tracker.DomainModel.CustomNotification;
using Names = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Exports an application to a zip byte array and imports one back, either into an existing
    /// container or into a newly created container and prototype.
    /// </summary>
    public class AppTransferManager
    {
        /// <summary>
        /// Export application
        /// </summary>
        public byte[] ExportApp(RequestContext ctx, QName qApp, QName qPrototype)
        {
            // All parts of the export are gathered before the archive is opened, so a failure
            // while reading the model leaves no partial archive.
            var applicationTransferConfig = GetApplicationTransferConfig(ctx, qApp, qPrototype);
            var app = Platform.Core.Application.Instance;
            // Every account is exported, so the importer can match users by full name or e-mail in
            // GetUsersMap.
            var account = app.AccountManager.ListAccounts(ctx);
            var transferedUsers = account.DictionaryToTransferUserModel();
            using (var memoryStream = new MemoryStream())
            {
                // The second argument keeps memoryStream open after the zip stream is disposed, so
                // ToArray below can still read it.
                using (var zipOutputStream = new ZipOutputStream(memoryStream, true))
                {
                    zipOutputStream.CompressionLevel = CompressionLevel.BestCompression;
                    // Disposing the writer and then the zip stream flushes the remaining entries
                    // and the archive trailer, which is why ToArray runs only after both using
                    // blocks end.
                    using (var writer = new StreamWriter(zipOutputStream))
                    {
                        TransferHelper.CreateApplicationZipStructure(writer, zipOutputStream, string.Empty, applicationTransferConfig, transferedUsers);
                    }
                }
                return memoryStream.ToArray();
            }
        }
       
        /// <summary>
        /// Reads every exportable part of the application from the model, keyed by the container
        /// qApp and its prototype qPrototype, and returns them as one transfer object that
        /// ExportApp serializes.
        /// </summary>
        public SystemApplicationExport GetApplicationTransferConfig(RequestContext ctx, QName qApp, QName qPrototype)
        {
            var app = Platform.Core.Application.Instance;
           

            var prototype = app.UserObjectManager.Get(ctx, qPrototype.ToClientString());
            var container = app.ContainerManager.GetAbstractContainer(ctx, qApp.ToClientString());
            var trackerConfig = Core.Application.Instance.WorkflowManager.GetInstanceWorkflowConfiguration(ctx, qPrototype);
            var formSettings = app.FormLayoutManager.GetFormLayout(ctx, qPrototype);
            var properties = GetProperties(ctx, qPrototype);

            // Security roles are attached to the container's security object, not to the
            // prototype, so they are looked up through the container's Security fact.
            var containerSecurity = ctx.Model.GetFact(qApp, Names.Container.Security);
            var securityConfig = app.ContainerSecurityManager.GetContainerRoles(ctx, containerSecurity);
            var eventTriggers = app.ActivityManager.GetEventTriggers(ctx, qPrototype);


            // Binary contents keyed by file id, filled by two methods: workflow letter attachments
            // by FileUid and export template files by TemplateFileId.
            var streams = new Dictionary<string, byte[]>();
            FillWorkflowConfigurationStreams(ctx, streams, trackerConfig);

            var emailNotificationsSettings = new EmailNotificationSettingsModel(container);

            // GetExportSettings also adds each template's file content to streams, so this call
            // has a side effect on the dictionary built above.
            var exportTemplateSettings = GetExportSettings(ctx, prototype, streams);

            // InstanceId and PrototypeInstanceId carry the persistent uids, which the importer
            // uses to find the container again on a system transfer and to give newly created
            // objects the same uid when it is free.
            var config = new AppConfig
            {
                PrototypeId = qPrototype,
                PrototypeName = Serializer.GetInstanceName(ctx, qPrototype),
                AppName = Serializer.GetInstanceName(ctx, qApp),
                Container = qApp.ToClientString(),
                PrototypeType = formSettings.ItemType,
                Version = DictionaryExtension.GetValueOrDefault(app.UserDataManager.GetCurrentUserInfo(ctx), "version"),
                InstanceId = ctx.GetUId(qApp).ToQName(),
                PrototypeInstanceId = ctx.GetUId(qPrototype).ToQName()
            };
            var dataSets = GetListsConfiguration(ctx, qApp.ToClientString());


            var result = new SystemApplicationExport
            {
                Config = config,
                Lists = dataSets,
                EmailNotifications = emailNotificationsSettings,
                ExportTemplates = exportTemplateSettings,
                Form = formSettings,
                SecurityRoles = securityConfig,
                Workflow = trackerConfig.ToTransferWorkflowConfiguration(ctx),
                Streams = streams,
                Properties = properties,
                EventTriggers = eventTriggers.Select(x => x.ToEventTriggerTransferModel(ctx))
            };
            return result;
        }

        /// <summary>
        /// Lists every dataset of the container and converts each to DatasetSettings; a dataset
        /// whose configuration converts to null is left out of the result.
        /// </summary>
        private List<DatasetSettings> GetListsConfiguration(RequestContext context, string containerId)
        {
            var datasets = Platform.Core.Application.Instance.DataSetManager.List(context, containerId).ToList();
            var result = new List<DatasetSettings>();
            foreach (var ds in datasets)
            {
                // Each listed dataset is a dictionary, and its identifier is read from the "id"
                // key.
                var datasetId = ds.GetValueOrDefault("id").ToQName();
                var dataSet = GetDataSetConfiguration(context, datasetId);
                if(dataSet != null) result.Add(dataSet);
            }
            return result;
        }

        /// <summary>
        /// Copies a dataset configuration into a DatasetSettings, replacing the container and
        /// source references with TransferInstance records so the importer can resolve them by
        /// persistent uid.
        /// </summary>
        private DatasetSettings GetDataSetConfiguration(RequestContext context, QName datasetId)
        {
            var dataset = Platform.Core.Application.Instance.DatasetConfigurationManager.GetConfiguration(context, datasetId);
            var id = dataset.Id;
            var name = dataset.Name;
            var uid = dataset.Uid;
            var containerId = dataset.Container;
            var idColumn = dataset.IdentifierColumn;
            var sharedWith = dataset.SharedWith;
            var sourceContainers = dataset.SourceContainers;
            var sourcePrototypes = dataset.SourcePrototypes;

            var datasourceOriginalColumns = dataset.Columns;

            // Keyed by the client string of each column's DatasourceId, so two columns with the
            // same datasource make ToDictionary throw.
            var datasetColumns = datasourceOriginalColumns.Select(ToDataSetColumnModel).ToDictionary(x => x.Id, x => x);

            var result = new DatasetSettings
            {
                Id = id,
                Uid = uid,
                Name = name,
                Description = dataset.Description,
                Columns = dataset.Columns,
                Container = GetTransferInstanceData(context, containerId),
                IdentifierColumn = idColumn,
                Filters = dataset.Filters,
                Grouping = dataset.Grouping,
                Sorting = dataset.Sorting,
                FilterExpression = dataset.Expression,
                Query = dataset.Query,
                SourceContainers = sourceContainers?.Select(x => GetTransferInstanceData(context, x)).ToList(),
                SourcePrototypes = sourcePrototypes?.Select(x => GetTransferInstanceData(context, x)).ToList(),
                SharedWith = sharedWith,
                IsSystem = dataset.IsSystem,
                IsPublic = dataset.IsPublic
            };

            // Each column found in the dictionary gets its CanGroup and CanSort flags and is
            // removed, so that only unmatched entries remain for the loop below.
            if (result.Columns != null)
            {
                foreach (var column in result.Columns)
                {
                    var columnId = column.DatasourceId.ToClientString();
                    if (datasetColumns.TryGetValue(column.DatasourceId.ToClientString(), out DatasetColumnModel datasetColumn))
                    {
                        column.CanGroup = datasetColumn.CanGroup;
                        column.CanSort = datasetColumn.CanSort;
                        datasetColumns.Remove(columnId);
                    }
                }
            }
            else result.Columns = new List<ColumnSettings>();

            // Each leftover entry becomes a hidden system column that keeps only its datasource id
            // and its sort and group flags.
            foreach (var pair in datasetColumns)
            {
                var column = pair.Value;
                var newColumn = new ColumnSettings
                {
                    DatasourceId = column.Id.ToQName(),
                    IsSystem = true,
                    Layout = new ColumnLayout {Hidden = true},
                    CanSort = column.CanSort,
                    CanGroup = column.CanGroup
                };
                result.Columns.Add(newColumn);
            }
            return result;
        }

        /// <summary>
        /// Projects a column onto the lighter DatasetColumnModel that GetDataSetConfiguration uses
        /// as its lookup for flag merging.
        /// </summary>
        private DatasetColumnModel ToDataSetColumnModel(ColumnSettings column)
        {
            return new DatasetColumnModel()
            {
                Id = column.DatasourceId.ToClientString(),
                Name = column.Name,
                CanGroup = column.CanGroup,
                CanSort = column.CanSort,
                DataType = column.DatasourceId.ToString(),
                IsCalculated = column.IsCalculated,
                IsMultivalue = column.IsMultiValue
            };
        }

        /// <summary>
        /// Describes an object by its local id, its persistent uid fact and its display name; on
        /// import, PersistentId is tried first and RelativeId serves as the fallback.
        /// </summary>
        private TransferInstance GetTransferInstanceData(RequestContext context, QName id)
        {
            return new TransferInstance
            {
                RelativeId = id.ToClientString(),
                PersistentId = context.Model.GetFact<string>(id, Names.Common.Uid),
                Name = Serializer.GetInstanceName(context, id)
            };
        }

        /// <summary>
        /// Reads the content of every letter attachment used by custom notifications on workflow
        /// events and transitions and stores it under the attachment's FileUid.
        /// </summary>
        private void FillWorkflowConfigurationStreams(RequestContext ctx, Dictionary<string, byte[]> streams, WorkflowConfiguration workflowConfig)
        {
            // A prototype without a workflow configuration contributes no attachments.
            if (workflowConfig == null) return;
            var attachments = new List<Attachment>();
            // Events or notifications whose collections are null are filtered out rather than
            // enumerated.
            attachments.AddRange(from workflowEvent in workflowConfig.Events
                                 where workflowEvent.CustomNotifications != null
                                 from customNotification in workflowEvent.CustomNotifications
                                 where customNotification.Attachments != null
                                 from attachment in customNotification.Attachments
                                 select attachment);
            attachments.AddRange(from transition in workflowConfig.Transitions
                                 where transition.CustomNotifications != null
                                 from customNotification in transition.CustomNotifications
                                 where customNotification.Attachments != null
                                 from attachment in customNotification.Attachments
                                 select attachment);
            foreach (var attachment in attachments)
            {
                var attachmentContent = ctx.Model.GetStreamSimple(attachment.Id, Core.Names.Workflow.LetterAttachmentStreamId).ToArray();
                // FileUid values must be unique across all attachments, because Dictionary.Add
                // throws on a repeated key.
                streams.Add(attachment.FileUid, attachmentContent);
            }
        }

        /// <summary>
        /// Converts each custom property linked to the prototype into its transfer model; a
        /// prototype with no such facts yields an empty list.
        /// </summary>
        public List<ImportPropertyModel> GetProperties(RequestContext ctx, QName qPrototype)
        {
            var properties = ctx.Model.GetFacts(qPrototype, Names.Prototype.CustomProperty);
            var result = new List<ImportPropertyModel>();
            foreach (var qProperty in properties)
            {
                var userPropertyConfiguration = Platform.Core.Application.Instance.PrototypePropertyManager.GetUserPropertyConfiguration(ctx, qProperty);
                result.Add(userPropertyConfiguration.ToPropertyTransferModel(ctx));
            }
            return result;
        }

        /// <summary>
        /// Builds the transfer model of each Word export template on the prototype and, as a side
        /// effect, copies each template's file content into streams.
        /// </summary>
        public List<TransferExportTemplateModel> GetExportSettings(RequestContext ctx, IDictionary<string, object> prototype, Dictionary<string, byte[]> streams)
        {
            var templates = prototype.GetObjects("wordTemplate");
            var exportTemplateSettings = new List<TransferExportTemplateModel>();
            // When the prototype has no "wordTemplate" objects, the result is an empty list and
            // streams is left unchanged.
            if (templates != null)
            {
                foreach (var template in templates)
                {
                    var templateId = template.GetValueOrDefault("id");
                    var templateContent = ctx.Model.GetStreamSimple(templateId.ToQName(), Names.Prototype.TemplateFileStreamId).ToArray();
                    var fileId = ctx.Model.GetAxiom(templateId.ToQName(), Names.Prototype.TemplateFileId).LocalName;
                    // The key is the local name of the template's file id, which is the value
                    // ExportTemplatesImport later compares against as Fid.
                    streams.Add(fileId, templateContent);
                }
                foreach (var template in templates)
                {

                    // Actors are resolved into transfer models so that the importer can remap them
                    // through its user map.
                    var actorIds = template.GetAsEnumerable("actor");
                    var actors = actorIds.Select(x =>
                    {
                        var qx = x.ToQName();
                        var isUser = ctx.Axioms.HasFact(qx, Logics.Names.Common.A, Platform.Core.Names.Account.AccountClass);
                        var isGroup = ctx.Axioms.HasFact(qx, Logics.Names.Common.A, Platform.Core.Names.Account.Group);
                        return new TransferActorModel
                        {
                            Id = GetTransferInstanceData(ctx, qx),
                            Name = Serializer.GetInstanceName(ctx, qx),
                            Type = isUser ? ActorTypes.User : isGroup ? ActorTypes.Group : ActorTypes.Other
                        };

                    });
                    var exportFormat = template.GetValueOrDefault("exportFormat").ToQName();
                    exportTemplateSettings.Add(new TransferExportTemplateModel
                    {
                        Expression = template.GetValueOrDefault("exportNameRule"),
                        Fid = template.GetValueOrDefault("fid"),
                        Id = GetTransferInstanceData(ctx, template.GetValueOrDefault("id").ToQName()),
                        HttpUri = template.GetValueOrDefault("httpUri"),
                        StreamId = template.GetValueOrDefault("streamId"),
                        FileName = template.GetValueOrDefault("fileName"),
                        Actors = actors.ToList(),
                        ExportFormat = exportFormat?.LocalName,
                        Name = template.GetValueOrDefault("name")
                    });
                }
            }
            return exportTemplateSettings;
        }

        /// <summary>
        /// Import application
        /// </summary>
        /// <param name="file">Zip archive as byte array</param>
        /// <returns>Created application</returns>
        public AppConfig ImportApp(ImportConfigurationModel importConfig, Stream file)
        {
            var serializer = ClientJsonSerializer.GetSerializerSettings();
            // The activity converter is added to the shared serializer settings only when the
            // formatter settings do not already contain one, so repeated imports do not register
            // it again.
            if (!ClientJsonSerializer.JsonFormatterSettings.Converters.OfType<ActivityTransferConverter>().Any())
            {
                serializer.Converters.Add(new ActivityTransferConverter());
                ClientJsonSerializer.SetSerializerSettings(serializer);
            }
            ApplicationImportConfig appImportConfig = new ApplicationImportConfig();
            using (var zip = ZipFile.Read(file))
            {
                var entries = zip.Entries;
                // Entry order does not matter, because each entry fills its own property of
                // appImportConfig.
                foreach (var entry in entries)
                {
                    CreateApplicationImportConfig(entry, importConfig, ref appImportConfig);
                }
            }

            var app = Platform.Core.Application.Instance;
            // A non-empty workspace list means a new application is created in those workspaces;
            // otherwise the import updates the existing container named in
            // importConfig.AppConfig.Container.
            var create = importConfig.WorkspaceId != null && importConfig.WorkspaceId.Any();
            using (var ctx = app.CreateTransactionContext())
            {
                // An exception thrown inside skips Commit, and the transaction context is disposed
                // without saving.
                var result = this.ImportApp(ctx, importConfig, appImportConfig, false, null, create);
                ctx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Import application by application config
        /// </summary>
        public AppConfig ImportApp(RequestContext ctx, ImportConfigurationModel importConfig, ApplicationImportConfig appImportConfig, bool isSystemTransfer = false, Dictionary<string, string> usersMap = null, bool create = false)
        {

            // The target container is read before a system transfer replaces AppConfig with the
            // archive's own config, so the caller's choice is not lost.
            var appId = importConfig.AppConfig?.Container;
            if (isSystemTransfer)
            {
                importConfig.AppConfig = appImportConfig.Config;
            }
            if (importConfig.AppConfig == null)
            {
                throw new WrongTransferConfigException(appImportConfig.Config.InstanceId.ToClientString(), appImportConfig.Config.AppName);
            }
            var app = Platform.Core.Application.Instance;
            var tracker = Core.Application.Instance;
            QName qPrototype;
            QName qContainer;
            // In the create path, the prototype must exist before the transfer context can list
            // its properties, and the container must exist before its parts are imported.
            if (create)
            {
                qPrototype = CreatePrototype(ctx, appImportConfig.Config.PrototypeType,
                    importConfig.AppConfig.PrototypeName, appImportConfig.Config.PrototypeInstanceId);
                // No transitions are passed here, because a freshly created prototype has no
                // workflow whose transitions could be matched by uid.
                ctx.TransferContext = BuildTransferContext(ctx, qPrototype, appImportConfig.Users,
                    appImportConfig.Properties, usersMap);
                qContainer = CreateApp(ctx,
                    importConfig.WorkspaceId == null ? null : importConfig.WorkspaceId.ToArray(), qPrototype,
                    importConfig.AppConfig.AppName, appImportConfig.Config.PrototypeType, isSystemTransfer,
                    appImportConfig.Config.InstanceId);
                // For a task container, CreatePrototype returns null, and CreateApp returns null
                // unless this is a system transfer, so importing a task container outside a system
                // transfer fails here.
                if (qContainer == null) throw new WrongImportApplicationTypeException();
                importConfig.AppConfig.Container = qContainer.ToClientString();
            }
            else
            {
                // A system transfer finds the existing container by the persistent uid stored in
                // the archive, while a user import uses the container id the caller chose.
                if (isSystemTransfer)
                {
                    var containerType = TransferHelper.GetContainerTypePredicate(appImportConfig.Config.PrototypeType);
                    qContainer = TransferExtensions.GetSubjectByPesistentId(ctx, containerType,
                        appImportConfig.Config.InstanceId.ToClientString());
                }
                else
                {
                    qContainer = appId.ToQName();
                }

                qPrototype = ctx.Model.GetFact(qContainer, Names.Container.PrototypeId);
                // Passing the archive's transitions makes BuildTransferContext rewrite their ids
                // to the matching local transitions before the workflow is converted below.
                ctx.TransferContext = BuildTransferContext(ctx, qPrototype, appImportConfig.Users, appImportConfig.Properties, usersMap, appImportConfig.Workflow?.Transitions);
            }
            var appType = Platform.Core.PrototypeHelper.GetKind(ctx, qContainer);
            importConfig.AppConfig.PrototypeType = appType;
            // A new application takes the kind that was just created, but an existing one must
            // already be of the archive's kind.
            if (appType != appImportConfig.Config.PrototypeType && !create) throw new WrongImportApplicationTypeException();
            // Task containers have no prototype-level parts, so only notifications and security
            // are applied to them.
            if (appType != PrototypeKind.TaskContainer)
            {
                // Properties are imported first, so that the form, lists and workflow that refer
                // to them find them.
                PropertiesImport(ctx, appImportConfig.Properties, importConfig.Resolve, qPrototype);
                if (appImportConfig.Lists != null) ImportLists(ctx, qPrototype, qContainer, appImportConfig.Lists, create);
                if (appImportConfig.Form != null)
                    app.FormLayoutManager.EditFormLayout(ctx, qPrototype, appImportConfig.Form);
                if (appImportConfig.ExportTemplates != null)
                    ExportTemplatesImport(ctx, qPrototype, appImportConfig.ExportTemplates, importConfig.Resolve);
                if (appImportConfig.Workflow != null)
                {
                    var workflowConfig = appImportConfig.Workflow.ToWorkflowConfiguration(ctx, create);
                    tracker.WorkflowManager.Edit(ctx, qPrototype, workflowConfig);
                    // Only a new prototype needs its time-based events re-linked, because the
                    // transitions were just created under new ids.
                    if(create)FixTimeBasedTransitionsId(ctx, workflowConfig, qPrototype);
                    EditWorkflowStates(ctx, workflowConfig.Events);
                }
                if (appImportConfig.EventTriggers != null)
                 ImportEventTriggers(ctx, appImportConfig.EventTriggers, qPrototype);
            }
            // Notification and security settings belong to the container, so they are applied for
            // every kind, including task containers.
            if (appImportConfig.EmailNotifications != null)
                ImportNotificationSettings(ctx, qContainer, appImportConfig,isSystemTransfer);
            if (appImportConfig.SecurityRoles != null)
                SecurityImport(ctx, qContainer, appImportConfig.SecurityRoles);

            importConfig.AppConfig.PrototypeId = qPrototype;
            return importConfig.AppConfig;
        }

        /// <summary>
        /// Re-points each event's automatic transition to the local transition created for it,
        /// matching both by uid within the prototype's workflow.
        /// </summary>
        private void FixTimeBasedTransitionsId(RequestContext ctx, WorkflowConfiguration workflowConfig,
            QName qPrototype)
        {
            // Maps a transition id to the uid of the event that fires it; two events naming the
            // same transition make ToDictionary throw.
            var eventUidsByTransition = workflowConfig.Events.Where(x => x.TimebasedTransition != null)
                .ToDictionary(x => x.TimebasedTransition.Transition, x => x.Uid);
            var transitions = workflowConfig.Transitions;
            foreach (var transition in transitions)
            {
                if (eventUidsByTransition.TryGetValue(transition.Id, out string uid))
                {
                    var id = GetWorkflowObjectByUidAndPrototype(ctx, transition.Uid, qPrototype, Tracker.Core.Names.Workflow.Transitions);
                    // Transitions or events not found under this prototype's workflow are left
                    // unchanged.
                    if (id == null) continue;
                    var qEvent = GetWorkflowObjectByUidAndPrototype(ctx, uid, qPrototype, Tracker.Core.Names.Workflow.Events);
                    if (qEvent == null) continue;
                    ctx.Model.ReplaceFactObject(qEvent, Tracker.Core.Names.Workflow.EventAutoTransition, id);
                }
            }
        }

        /// <summary>
        /// Extracts one archive entry into memory; a file under "Streams/" is saved to the upload
        /// folder, and every entry is then passed on by name to the JSON section parser.
        /// </summary>
        public void CreateApplicationImportConfig(ZipEntry entry, ImportConfigurationModel configuration, ref ApplicationImportConfig configs)
        {
            var ms = new MemoryStream();
            entry.Extract(ms);

            // The bare "Streams/" folder entry has no content to save.
            if (entry.FileName.StartsWith("Streams/") && !entry.FileName.Equals("Streams/"))
            {
                var configStreamName = entry.FileName.Substring("Streams/".Length);
                var uploadDir = WebConfiguration.UploadDir;
                var targetPath = Path.Combine(uploadDir, configStreamName);
                // A name that resolves outside the upload folder, for example through ".."
                // segments, is not written.
                if (IsPathInsideFolder(uploadDir, targetPath))
                {
                    using (var fileStream = new FileStream(targetPath, FileMode.Create))
                    {
                        ms.WriteTo(fileStream);
                    }
                }
            }
            else
            {
                // Non-stream entries are rewound so that the JSON reader starts at the beginning
                // of the extracted bytes.
                ms.Seek(0, SeekOrigin.Begin);
            }
            CreateApplicationImportJsonConfig(ms, entry.FileName, configuration, ref configs);

            ms.Close();
        }

        /// <summary>
        /// Checks, case-insensitively, whether the resolved path lies under the resolved folder; an
        /// empty folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator keeps a sibling such as "uploads2" from passing as inside
            // "uploads".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Renames workflow states whose imported name differs from the stored one, leaving system
        /// states untouched.
        /// </summary>
        private void EditWorkflowStates(RequestContext context, IEnumerable<WorkflowEventConfiguration> events)
        {
            var trackerApplication = Core.Application.Instance;
            foreach (var workflowEvent in events)
            {
                var workflowState = workflowEvent.State;
                // System states keep their names whatever the archive contains.
                if (context.Axioms.HasFact(workflowState.Id, Tracker.Core.Names.Workflow.StateIsSystem, Literals.True))
                {
                    continue;
                }
                var predicateObject = context.Axioms.GetFact(workflowState.Id, Tracker.Core.Names.Workflow.StateName);
                if (string.Equals(workflowState.Name, predicateObject.GetValue<string>()))
                {
                    continue;
                }
                trackerApplication.WorkflowStateManager.EditState(context, workflowState.Id.ToClientString(), new Dictionary<string, object> { { "name", workflowState.Name } });
            }
        }

        /// <summary>
        /// Deserializes one archive entry into the matching section of configs, chosen by its file
        /// path; a name matching no case is ignored.
        /// </summary>
        public void CreateApplicationImportJsonConfig(MemoryStream ms, string entryName, ImportConfigurationModel configuration, ref ApplicationImportConfig configs, bool systemExport = false)
        {
            switch (entryName)
            {
                case TransferHelper.WorflowConfigFilePath:
                    // Each optional section is read only when its import setting is on, so a
                    // disabled section stays null, and ImportApp then skips it.
                    if (!configuration.Settings.ImportWorkflow)
                        break;
                    configs.Workflow = ms.ToObject<TransferWorkflowConfiguration>();
                    break;
                case TransferHelper.EmailNotificationConfigFilePath:
                    if (!configuration.Settings.ImportEmailNotification)
                        break;
                    configs.EmailNotifications = ms.ToObject<EmailNotificationSettingsModel>();
                    break;
                case TransferHelper.ExportTemplatesFilePath:
                    if (!configuration.Settings.ImportExportTemplates)
                        break;
                    configs.ExportTemplates = ms.ToObject<IEnumerable<TransferExportTemplateModel>>();
                    break;
                case TransferHelper.FormFilePath:
                    if (!configuration.Settings.ImportForm)
                        break;
                    configs.Form = ms.ToObject<FormLayout>();
                    break;
                case TransferHelper.SecurityFilePath:
                    if (!configuration.Settings.ImportSecurity)
                        break;
                    configs.SecurityRoles = ms.ToObject<IEnumerable<IDictionary<string, object>>>();
                    break;
                case TransferHelper.PropertiesFilePath:
                    if (!configuration.Settings.ImportProperties)
                        break;
                    configs.Properties = ms.ToObject<IEnumerable<ImportPropertyModel>>().ToList();
                    break;
                case TransferHelper.EventTriggersFilePath:
                    if (!configuration.Settings.ImportEventTriggers)
                        break;
                    configs.EventTriggers = ms.ToObject<IEnumerable<EventTriggerTransferModel>>();
                    break;
                case TransferHelper.ListFilePath:
                    if (!configuration.Settings.ImportLists)
                        break;
                    configs.Lists = ms.ToObject<IEnumerable<DatasetSettings>>().ToList();
                    break;
                // The application config and the users are always read, because the import cannot
                // run without them.
                case TransferHelper.ConfigFilePath:
                    configs.Config = ms.ToObject<AppConfig>();
                    // On a system export the archive's names are kept; otherwise the names the
                    // caller typed replace them.
                    if (systemExport) break;
                    configs.Config.AppName = configuration.AppConfig.AppName;
                    configs.Config.PrototypeName = configuration.AppConfig.PrototypeName;
                    break;
                case TransferHelper.UsersFilePath:
                    configs.Users = ms.ToObject<IEnumerable<TransferUserModel>>();
                    break;
            }
        }

        /// <summary>
        /// Creates the prototype for a new application, reusing the archive's persistent uid when
        /// no object in this system already has it.
        /// </summary>
        private QName CreatePrototype(RequestContext context, PrototypeKind prototypeKind, string prototypeName,
           QName prototypeInstanceId)
        {
            var prototypeConfig = new Dictionary<string, object>
            {
                {"name", prototypeName}
            };
            if (prototypeInstanceId != null)
            {
                // If the uid is already taken, for instance when the same archive is imported
                // again, the new prototype gets a generated uid instead.
                bool addPrototypeUid = !context.Axioms.GetSubjects(Platform.Core.Names.Common.Uid, Literals.CreateLiteral(prototypeInstanceId.ToClientString())).Any();
                if (addPrototypeUid) prototypeConfig.Add("uid", prototypeInstanceId.ToClientString());
            }
            switch (prototypeKind)
            {
                case PrototypeKind.TrackerPrototype:
                    var id = Core.Application.Instance.TrackerObjectManager.CreatePrototype(context, null, prototypeConfig);
                    return id.ToQName();
                case PrototypeKind.LibraryPrototype:
                    return Platform.Core.Application.Instance.PrototypeManager.Create(context, null, Platform.Core.Names.UserObject.UserObjectTemplate, prototypeConfig);
                // Task containers have no prototype, so null is returned and the caller continues
                // with a null prototype.
                case PrototypeKind.TaskContainer:
                    return null;
                default:
                    throw new WrongImportApplicationTypeException();
            }
        }


        /// <summary>
        /// Replaces the prototype's event triggers: every trigger whose source prototype is
        /// qPrototype is removed before the imported ones are created.
        /// </summary>
        public void ImportEventTriggers(RequestContext context, IEnumerable<EventTriggerTransferModel> triggers, QName qPrototype)
        {
            var app = Platform.Core.Application.Instance;
            var eventTriggerIds = context.Model.GetSubjects(Names.Activity.EventTriggerSourcePrototype, qPrototype);
            foreach (var triggerId in eventTriggerIds)
            {
                app.ActivityManager.RemoveEventTrigger(context, triggerId);
            }
            foreach (var trigger in triggers)
            {
                app.ActivityManager.CreateEventTrigger(context, trigger.ToEventTrigger(context,  qPrototype));
            }
        }

        /// <summary>
        /// Replaces the container's datasets with the imported ones and then clones the requestor
        /// items dataset into the container.
        /// </summary>
        private void ImportLists(RequestContext context, QName prototypeId, QName containerId,
            IEnumerable<DatasetSettings> listsConfiguration, bool isNewApp)
        {
            var app = Platform.Core.Application.Instance;
            var datasetManager = app.DatasetConfigurationManager;
            datasetManager.DeleteAll(context, containerId);
            var persistentUidsMap = context.TransferContext.PersistentIdsMap;
            foreach (var configuration in listsConfiguration)
            {
                // Each dataset always reads from this container and prototype; archived sources
                // are added only for an existing application, where the other objects they refer
                // to can be found.
                var sourceContainers = new List<QName>() {containerId};
                var sourcePrototypes = new List<QName>() {prototypeId};
                if (!isNewApp)
                {
                    if (configuration.SourceContainers != null)
                        sourceContainers.AddRange(CalculateSource(persistentUidsMap, configuration.SourceContainers));
                    if (configuration.SourcePrototypes != null)
                        sourcePrototypes.AddRange(CalculateSource(persistentUidsMap, configuration.SourcePrototypes));
                }

                // A dataset whose uid already belongs to a dataset in this container is edited
                // under that id; otherwise a new one is created.
                var uid = configuration.Uid;
                var dataset = new Platform.DomainModel.Dataset
                {
                    Uid = uid,
                    Name = configuration.Name,
                    Description = configuration.Description,
                    IdentifierColumn = configuration.IdentifierColumn,
                    Container = containerId,
                    SourceContainers = sourceContainers.Distinct().ToList(),
                    SourcePrototypes = sourcePrototypes.Distinct().ToList(),
                    Columns = configuration.Columns,
                    Filters = configuration.Filters,
                    Grouping = configuration.Grouping,
                    Sorting = configuration.Sorting,
                    Query = configuration.Query,
                    Expression = configuration.FilterExpression,
                    IsPublic = configuration.IsPublic,
                    IsSystem = configuration.IsSystem
                };
                var existingDatasetIds = context.GetSubjectsByUidRaw(uid);
                var id = existingDatasetIds.Where(x =>
                    {
                        var qContainer = context.Model.GetFact(x, Names.Dataset.Container);
                        if (qContainer == null) return false;
                        if (qContainer.Equals(containerId))return true;
                        return false;
                    })
                    .ToList();
                if (id.Any())
                {
                    dataset.Id = id.FirstOrDefault();
                    datasetManager.EditConfiguration(context, dataset);
                }
                else datasetManager.CreateConfiguration(context, dataset);
            }

            datasetManager.Clone(context, context, Core.Names.Tracker.RequestorItems, null, containerId, containerId, prototypeId);
        }

        /// <summary>
        /// Resolves transferred references to local ids through the uid map; a reference whose
        /// persistent uid is unknown here is dropped.
        /// </summary>
        private IEnumerable<QName> CalculateSource(Dictionary<string, HashSet<QName>> persistentUidsMap,
            IEnumerable<TransferInstance> objects)
        {
            var list = new List<QName>();
            foreach (var value in objects)
            {
                if (persistentUidsMap.TryGetValue(value.PersistentId, out HashSet<QName> ids))
                {
                    var id = ids.FirstOrDefault();
                    // The first id in the uid's set is used, and RelativeId is used only when that
                    // set is empty.
                    list.Add(id ?? value.RelativeId.ToQName());
                }
            }
            return list;
        }

        /// <summary>
        /// Makes the prototype's custom properties match the imported list, using resolve to decide
        /// what happens to ids that already exist.
        /// </summary>
        public void PropertiesImport(RequestContext ctx, IEnumerable<ImportPropertyModel> properties,
            ImportConflictResolveType resolve, QName prototype)
        {
            // Ids still left in this set after the loop are properties the archive no longer has,
            // and they are removed from the prototype at the end.
            var currentPropertyIds = prototype.GetPropertyIds(ctx);
            var app = Platform.Core.Application.Instance;
            foreach (var property in properties)
            {
                var id = property.Id;
                var config = property.ToPropertyConfiguration(ctx);
                // The id is removed before the conflict check, so a property kept with UseCurrent
                // is not removed afterwards.
                currentPropertyIds.Remove(id.ToQName());
                // Any type fact on the id counts as an existing property and therefore as a
                // conflict.
                if (ctx.Model.GetFacts(id.ToQName(), Logics.Names.Common.A).Any())
                {
                    switch (resolve)
                    {
                        case ImportConflictResolveType.AbortOperation:
                            throw new Platform.PropertyWithThisIdAlreadyExists(id);
                        case ImportConflictResolveType.Rewrite:
                            app.PrototypePropertyManager.SetPropertyConfiguration(ctx, config, prototype);
                            break;
                        case ImportConflictResolveType.UseCurrent://do nothing
                            break;
                    }
                }
                else
                    app.PrototypePropertyManager.CreatePropertyConfiguration(ctx, config, prototype);
            }
            app.PrototypePropertyManager.RemovePropertiesFromPrototype(ctx, prototype, currentPropertyIds);
        }

        /// <summary>
        /// Builds the maps that the later import steps read from ctx.TransferContext: user ids,
        /// known property ids, persistent uids, and rewritten transition ids.
        /// </summary>
        private TransferContext BuildTransferContext(RequestContext ctx, QName qPrototype, IEnumerable<TransferUserModel> transferedUsers, IEnumerable<ImportPropertyModel> properties, Dictionary<string, string> systemUserMap,
            IEnumerable<TransferWorkflowTransitionConfiguration> transferedTransitions = null)
        {
            // A caller-supplied user map is used as is; otherwise, users are matched by name or
            // e-mail and the fixed system ids are added.
            var userIds = systemUserMap ?? CreateUsersMap(ctx, transferedUsers);
            // Properties already on the prototype are added to the imported ones, so security
            // roles can refer to either.
            var importedProperties = new HashSet<string>(properties.Select(x => x.Id));

            if (qPrototype != null)
            {
                var prototypeProperties = ctx.Model.GetFacts(qPrototype, Names.Prototype.PrototypeProperty);
                foreach (var property in prototypeProperties)
                {
                    importedProperties.Add(property.ToClientString());
                }
            }


            var objectsUid = ctx.Axioms.GetStatementsForPredicate(Names.Common.Uid);
            // Groups every uid fact by its value, so one uid string maps to all subjects that
            // carry it; CalculateSource and ImportLists rely on this map.
            var objectsUidMap = objectsUid.ToLookup(x => x.Object, x => x.Subject).ToDictionary(x => x.Key.GetValue<string>(), x => new HashSet<QName>(x));


            var transferedTransitionsIdsMap = new Dictionary<QName, QName>();

            var prototypeWorkflow = qPrototype == null ? null : ctx.Model.GetFact(qPrototype, Names.Prototype.Workflow);

            if (prototypeWorkflow != null)
            {
                var workflowTransitions = ctx.Model.GetFact(prototypeWorkflow, Core.Names.Workflow.Transitions).AsList();
                if (transferedTransitions != null)
                {
                    // A transferred transition whose uid matches a transition in this prototype's
                    // workflow takes that local id; for example, archive id "t1" with uid "u9"
                    // becomes the local transition carrying "u9".
                    foreach (var transferedTransition in transferedTransitions)
                    {
                        if (transferedTransition == null) continue;
                        var uid = transferedTransition.Uid;
                        QName id = null;
                        if (objectsUidMap.TryGetValue(uid, out HashSet<QName> ids))
                        {
                            id = workflowTransitions.Intersect(ids).FirstOrDefault();
                        }
                        if (id == null) continue;
                        transferedTransitionsIdsMap[transferedTransition.Id.ToQName()] = id;
                        // The transferred model is changed in place, so ToWorkflowConfiguration
                        // later edits the existing transition instead of creating a new one.
                        transferedTransition.Id = id.ToClientString();
                    }
                }
            }
            return new TransferContext(userIds, importedProperties, transferedTransitionsIdsMap, objectsUidMap);
        }

        /// <summary>
        /// Extends the matched user map with fixed group, recipient and system ids that map to
        /// themselves; a transferred user id equal to one of these makes Add throw.
        /// </summary>
        public Dictionary<string, string> CreateUsersMap(RequestContext ctx, IEnumerable<TransferUserModel> transferedUsers)
        {
            var userIds = GetUsersMap(ctx, transferedUsers);
            userIds.Add("cmw.group.Administrators", "cmw.group.Administrators");
            userIds.Add("cmw.group.Architects", "cmw.group.Architects");
            userIds.Add("cmw.group.Everyone", "cmw.group.Everyone");
            userIds.Add("cmw.group.Requestors", "cmw.group.Requestors");
            userIds.Add("cmw.notification.recipient.creator", "cmw.notification.recipient.creator");
            userIds.Add("cmw.notification.recipient.subscriber", "cmw.notification.recipient.subscriber");
            userIds.Add("cmw.notification.recipient.assignee", "cmw.notification.recipient.assignee");
            userIds.Add("cmw.systemAccount", "cmw.systemAccount");
            userIds.Add("cmw.message.emailSender", "cmw.message.emailSender");
            return userIds;
        }

        /// <summary>
        /// Maps each transferred user id to a local account id, trying full name first and then
        /// e-mail, both case-insensitive; users with no match are left out.
        /// </summary>
        public Dictionary<string, string> GetUsersMap(RequestContext ctx, IEnumerable<TransferUserModel> transferedUsers)
        {
            var map = new Dictionary<string, string>();
            var users =
                Platform.Core.Application.Instance.AccountManager.ListAccounts(ctx).DictionaryToTransferUserModel();
            foreach (var transferedUser in transferedUsers)
            {
                string id = null;
                if (!String.IsNullOrEmpty(transferedUser.FullName))
                    id = users.Where(u => String.Compare(u.FullName, transferedUser.FullName, StringComparison.OrdinalIgnoreCase) == 0).
                        Select(u => u.Id).FirstOrDefault();
                // For example, a user whose full name matches nobody but whose e-mail matches
                // local account "acc.5" maps to "acc.5".
                if (String.IsNullOrEmpty(id) && !String.IsNullOrEmpty(transferedUser.Email))
                    id = users.Where(u => String.Compare(u.Email, transferedUser.Email, StringComparison.OrdinalIgnoreCase) == 0).
                        Select(u => u.Id).FirstOrDefault();

                if (!String.IsNullOrEmpty(id))
                {
                    // A repeated transferred user id makes Add throw.
                    map.Add(transferedUser.Id, id);
                }
            }
            return map;
        }

        /// <summary>
        /// Rebuilds the container's security roles, parsing the JSON-valued fields and translating
        /// role members into local ids before saving the whole set.
        /// </summary>
        private void SecurityImport(RequestContext ctx, QName container, IEnumerable<IDictionary<string, object>> securityRoles)
        {
            var fixedConfig = new List<Dictionary<string, object>>();
            foreach (var configItem in securityRoles)
            {
                var fixedConfigItem = new Dictionary<string, object>
                {
                    {"id", configItem.GetValueOrDefault("id") },
                    {"name", configItem.GetValueOrDefault("name")},
                    {"privilege", JsonConvert.DeserializeObject<IEnumerable<string>>(configItem.GetValueOrDefault<object>("privilege").ToString())},
                    {"propertyAttributes", JsonConvert.DeserializeObject<IEnumerable<string>>(configItem.GetValueOrDefault<object>("propertyAttributes").ToString())},
                    {"dataAccess", JsonConvert.DeserializeObject<IEnumerable<Dictionary<string, object>>>(configItem.GetValueOrDefault<object>("dataAccess").ToString())}
                };
                var roles = JsonConvert.DeserializeObject<IEnumerable<string>>(configItem.GetValueOrDefault<object>("roleMember").ToString());

                var systemRoles = new List<string>();

                // A member found in the user map becomes its local id, a known property id is kept
                // unchanged, and any other member is dropped.
                foreach (var role in roles)
                {
                    if (ctx.TransferContext.UsersMap.TryGetValue(role, out string systemRole))
                    {
                        systemRoles.Add(systemRole);
                    }
                    else if (ctx.TransferContext.TransferedProperties.Contains(role))
                    {
                        systemRoles.Add(role);
                    }
                }
                fixedConfigItem.Add("roleMember", systemRoles);
                fixedConfig.Add(fixedConfigItem);
            }
            Platform.Core.Application.Instance.ContainerSecurityManager.SetSecurityConfiguration(ctx, container, fixedConfig);
        }

        /// <summary>
        /// Merges the imported export templates into the prototype: templates with a new file id
        /// are created, existing ones follow resolve, and the combined list is saved.
        /// </summary>
        private void ExportTemplatesImport(RequestContext ctx, QName prototypeId, IEnumerable<TransferExportTemplateModel> exportTemplates, ImportConflictResolveType resolve)
        {
            // Берем список шаблонов отчетов из прототипа
            var fixedExportTemplate = new List<Dictionary<string, object>>();
            var prototypeTemplates = ctx.Model.GetFacts(prototypeId, Names.Prototype.WordTemplate).ToList();
            // Templates are compared by their file id, the same value that was exported as Fid.
            var currentExportTemplates = prototypeTemplates.Select(x => ctx.Model.GetFact<string>(x, Names.Prototype.TemplateFileId)).Where(x=>x!=null).ToList();
            foreach (var item in exportTemplates)
            {
                // Переводим значение исходного шаблона отчета в нужный формат (удаляем id)
                var newExportTemplate = item.ExportTemplateToDictionary();
                newExportTemplate.Remove("id");
                if (item.Actors != null)
                    newExportTemplate["actor"] =
                        item.Actors.Select(a => a.Id.RelativeId).Select(
                            id => ctx.TransferContext == null || ctx.TransferContext.UsersMap == null || !ctx.TransferContext.UsersMap.ContainsKey(id)
                            ? id
                            : ctx.TransferContext.UsersMap[id]).ToList();
                if (!currentExportTemplates.Contains(item.Fid))
                {
                    CreateNewExportTemplateId(ctx, item.Id.RelativeId.ToQName(), newExportTemplate);
                }
                else
                {
                    var templateId = ctx.Model.GetSubjects(Names.Prototype.TemplateFileId, Literals.CreateLiteral(item.Fid))
                        .Intersect(prototypeTemplates).FirstOrDefault();
                    // For Rewrite, the imported values are kept and only the id is set to the
                    // existing template below.
                    switch (resolve)
                    {
                        case ImportConflictResolveType.AbortOperation:
                            throw new Platform.ObjectWithThisIdAlreadyExists(item.Id);
                        case ImportConflictResolveType.UseCurrent:
                            // UseCurrent keeps the stored template's dictionary, so the imported
                            // values are discarded.
                            newExportTemplate = new Dictionary<string, object>(Platform.Core.Application.Instance.UserObjectManager.Get(ctx, prototypeId.ToClientString())
                                .GetObjects("wordTemplate").First(x => templateId.ToClientString().Equals(x.GetValueOrDefault("id"))));
                            break;
                    }
                    if (templateId != null) newExportTemplate["id"] = templateId.ToClientString();
                    // The archive's template id is mapped to the local one, so later steps can
                    // translate references to it.
                    ctx.TransferContext.ExportTemplateIdsMap.Add(item.Id.RelativeId.ToQName(), templateId);
                }
                fixedExportTemplate.Add(newExportTemplate);
            }
            Platform.Core.Application.Instance.ExportTemplateManager.EditTemplate(ctx,
                new Dictionary<string, object> { { "wordTemplate", fixedExportTemplate } }, prototypeId, true);
        }

        /// <summary>
        /// Creates a system template-file object from the template values, stores the new id in the
        /// dictionary, and records the mapping from the archive id.
        /// </summary>
        private void CreateNewExportTemplateId(RequestContext ctx, QName templateId, Dictionary<string, object> newExportTemplate)
        {
            var id = ctx.InstanceEditor.CreateSystem(ctx, null, Names.Prototype.TemplateFile,
                newExportTemplate);
            newExportTemplate["id"] = id.ToClientString();
            ctx.TransferContext.ExportTemplateIdsMap.Add(templateId, id);
        }

        /// <summary>
        /// Creates the container for an imported application under the given kind and returns its
        /// id, or null when no container is made.
        /// </summary>
        public QName CreateApp(RequestContext ctx, string[] workspaceId, QName prototype, string appName, PrototypeKind prototypeType, bool isSystemTransfer, QName uid = null)
        {
            var config = new Dictionary<string, object>
            {
                {"description", ""},
                {"name", appName}
            };
            if (prototypeType != PrototypeKind.TaskContainer)
            {
                // Task containers are created without a prototype reference.
                config.Add("prototypeId", prototype.ToClientString());
            }
            // A workspace list with only blank entries is treated as no workspace.
            if (workspaceId != null && workspaceId.Any(x => !String.IsNullOrWhiteSpace(x)))
            {
                config.Add("workspace", workspaceId);
            }
            if (uid != null)
            {
                var hasUid = ctx.Axioms.GetSubjects(Platform.Core.Names.Common.Uid, Literals.CreateLiteral(uid.ToClientString())).Any();
                // The archive's uid is reused only when no object already carries it.
                if (!hasUid) config.Add("uid", uid.ToClientString());
            }
            var app = Platform.Core.Application.Instance;
            string containerId = null;
            switch (prototypeType)
            {
                case PrototypeKind.LibraryPrototype:
                    containerId = app.ContainerManager.LibraryManager.Create(ctx, null, config, false);
                    break;
                case PrototypeKind.TaskContainer:
                    // Outside a system transfer, no task container is created and null is
                    // returned.
                    if (isSystemTransfer)
                        containerId = app.ContainerManager.TaskContainerManager.Create(ctx, null, config);
                    break;
                case PrototypeKind.TrackerPrototype:
                    containerId = Core.Application.Instance.TrackerManager.CreateTracker(ctx, null, config);
                    break;
            }
            return containerId == null ? null : containerId.ToQName();
        }

        /// <summary>
        /// Creates an empty prototype with only a name, for kinds that have one; task containers
        /// and unknown kinds give null.
        /// </summary>
        public QName CreatePrototype(RequestContext ctx, string prototypeName, PrototypeKind prototypeKind)
        {
            switch (prototypeKind)
            {
                case PrototypeKind.TrackerPrototype:
                    return Core.Application.Instance.TrackerObjectManager.CreatePrototype(ctx, null, new Dictionary<string, object> { { "name", prototypeName } }).ToQName();
                case PrototypeKind.LibraryPrototype:
                    return Platform.Core.Application.Instance.PrototypeManager.Create(ctx, null, Platform.Core.Names.UserObject.UserObjectTemplate, new Dictionary<string, object> { { "name", prototypeName } });
                case PrototypeKind.TaskContainer:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Applies container-level settings through the manager that matches the kind; task
        /// containers are edited only during a system transfer.
        /// </summary>
        private void EditApp(RequestContext context, QName qContainer, IDictionary<string, object> settings, PrototypeKind prototypeType, bool isSystemTransfer)
        {
            var app = Platform.Core.Application.Instance;
            switch (prototypeType)
            {
                case PrototypeKind.LibraryPrototype:
                    app.ContainerManager.LibraryManager.Edit(context, qContainer, settings);
                    break;
                case PrototypeKind.TaskContainer:
                    if (isSystemTransfer)
                        app.ContainerManager.TaskContainerManager.Edit(context, qContainer, settings);
                    break;
                case PrototypeKind.TrackerPrototype:
                    Core.Application.Instance.TrackerManager.EditTracker(context, qContainer.ToClientString(), settings);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Finds, in the list under predicate on the prototype's workflow, the object whose uid
        /// equals uid, or null when the prototype has no workflow or no object matches.
        /// </summary>
        private QName GetWorkflowObjectByUidAndPrototype(RequestContext context, string uid, QName qPrototype, QName predicate)
        {
            QName id = null;
            var prototypeWorkflow = context.Model.GetFact(qPrototype, Names.Prototype.Workflow);
            if (prototypeWorkflow != null)
            {
                var workflowTransitions = context.Model.GetFact(prototypeWorkflow, predicate).AsList();
                var objectsUid = context.GetSubjectsByUidRaw(uid);
                if (workflowTransitions != null && objectsUid != null)
                {
                    var ids = objectsUid.Intersect(workflowTransitions);
                    id = ids.FirstOrDefault();
                }
            }
            return id;
        }

        /// <summary>
        /// Writes only the notification sections present in the archive to the container, with
        /// recipients translated to local ids first.
        /// </summary>
        private void ImportNotificationSettings(RequestContext context, QName qContainer, ApplicationImportConfig configs,bool isSystemTransfer)
        {
            var settings = configs.EmailNotifications;
            var record = new Dictionary<string, object>();
            if (settings.NotificationSettings != null)
            {
                FixNotificationSettings(context, settings.NotificationSettings);
                var notificationSettings = EmailNotificationSettingsModel.ToDictionary(settings.NotificationSettings);
                record.Add("notificationSettings", notificationSettings);
            }
            if (settings.ItemNotificationSettings != null)
            {
                FixNotificationSettings(context, settings.ItemNotificationSettings);
                var itemNotificationSettings = EmailNotificationSettingsModel.ToDictionary(settings.ItemNotificationSettings);
                record.Add("itemNotificationSettings", itemNotificationSettings);
            }
            EditApp(context, qContainer, record, configs.Config.PrototypeType, isSystemTransfer);
        }

        /// <summary>
        /// Replaces each notification's recipients with their local ids and drops those missing
        /// from the user map; with no transfer context, the recipients stay unchanged.
        /// </summary>
        private void FixNotificationSettings(RequestContext context, List<EmailNotificationModel> notificationSettings)
        {
            if (context.TransferContext != null && context.TransferContext.UsersMap != null)
            {
                var usersMap = context.TransferContext.UsersMap;

                foreach (var setting in notificationSettings)
                {
                    // For example, recipients ["u1", "x"] with the map {u1: "acc.7"} become
                    // ["acc.7"].
                    var existingRecipient = setting.NotificationRecipient.Where(r => usersMap.ContainsKey(r));
                    setting.NotificationRecipient = existingRecipient.Select(r => usersMap[r]).ToArray();
                }
            }
        }
    }
}
