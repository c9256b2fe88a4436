/*
 * Packs the system's whole configuration into one zip archive and restores it from one. Export
 * reads workspaces, users, groups, global settings, every app's configuration, customization with
 * logo files, requestor pages and web service endpoints, and writes each as a JSON or binary
 * entry. Import makes two passes over the uploaded archive: ParseConfiguration keeps the workspace
 * model in a field, and CreateImportConfiguration builds a SystemTransferModel and writes streamed
 * files into the upload folder. Import(SystemTransferModel) then applies the parts in a fixed
 * order inside one transaction, gathering per-item errors, and commits only when none occurred.
 */
using Ionic.Zlib;

namespace Calbetro.Tracker.Transfer
{
    using System.IO;
    using Calbetro.Common;
    using Core;
    using Ionic.Zip;
    using Logics;
    using Newtonsoft.Json;
    using Platform;
    using Platform.Core;
    using Platform.DomainModel;
    using Platform.Infrastructure;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Texts.Text.Cmw.Tracker.Exceptions;
    using Names = Calbetro.Platform.Core.Names;

    public class SystemTransferManager
    {
        private readonly AppTransferManager _appTransferManager;
        /// <summary>
        /// Set by ParseConfiguration and read by CreateImportConfiguration, so both must run on the
        /// same instance, in that order, for the same archive.
        /// </summary>
        private WorkspacesTransferModel WorkspacesConfig;

        public SystemTransferManager(AppTransferManager appTransferManager)
        {
            _appTransferManager = appTransferManager;
        }

        public MemoryStream SystemExport()
        {
            // The whole archive is built in memory, and the stream is rewound so callers read it
            // from the first byte.
            var export = Export();
            var memoryStream = new MemoryStream(export);
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }

        public byte[] Export()
        {
            var application = Platform.Core.Application.Instance;
            using (var context = application.CreateQueryContext(RequestContext.RequestOptions.Default))
            {
                var apps = new List<TransferInstance>();
                // Besides returning the workspace model, this fills apps with one entry per
                // available container; the Apps/ folder below is written from that list.
                var workspaces = GetMetamodel(context, ref apps);
                var users = application.AccountManager.ListAccounts(context).DictionaryToTransferUserModel();
                var groups = GetGroupsSettings(context);
                var globalConfiguration = GetGlobalConfiguration();
                // The out value is null when there is no customization configuration, and logo
                // files are fetched only when it is set.
                var customization = GetCustomizationConfig(context,
                    out CustomizationLogoFileConfiguration customizationLogoFileConfiguration);
                IEnumerable<CustomizationLogoFiles> customizationStreams = new List<CustomizationLogoFiles>();
                if (customizationLogoFileConfiguration != null)
                {
                    // This must run before Customization.json is written, because it stores the
                    // generated logo entry names into customization.
                    customizationStreams = GetCustomizationStreams(context, customization,
                        customizationLogoFileConfiguration);
                }
                var requestor = GetRequestorPagesSettings(context);
                var webService = GetWebServiceConfiguration(context);
                using (var memoryStream = new MemoryStream())
                {
                    // The second argument keeps memoryStream open after the zip stream is
                    // disposed, so ToArray below can still read the finished archive.
                    using (var zip = new ZipOutputStream(memoryStream, true))
                    {
                        zip.CompressionLevel = CompressionLevel.BestCompression;
                        using (var writer = new StreamWriter(zip))
                        {
                            // Entries are written in sequence: each PutNextEntry starts a new
                            // entry, and the JSON written next becomes its content.
                            zip.PutNextEntry("Workspaces.json");
                            writer.WriteJson(workspaces);

                            zip.PutNextEntry("Users.json");
                            writer.WriteJson(users);

                            zip.PutNextEntry("Groups.json");
                            writer.WriteJson(groups);

                            zip.PutNextEntry("Global.json");
                            writer.WriteJson(globalConfiguration);

                            // Each app is written under Apps/<persistent uid>/, and
                            // CreateAppConfigAsZip sets that folder's layout.
                            zip.PutNextEntry("Apps/");
                            foreach (var id in apps.Select(x => x.RelativeId))
                            {
                                CreateAppConfigAsZip(context, id.ToQName(), zip, writer);
                            }

                            zip.PutNextEntry("Customization/");
                            // Path.Combine adds no separator after a trailing slash, so the name
                            // is "Customization/Customization.json", the exact name
                            // CreateImportConfiguration looks for.
                            zip.PutNextEntry(Path.Combine("Customization/", "Customization.json"));
                            writer.WriteJson(customization);
                            foreach (var logoFile in customizationStreams)
                            {
                                // The entry name is the logo's generated file id, which
                                // Customization.json also stores, so the import can match logo
                                // bytes to logo slots.
                                zip.PutNextEntry(Path.Combine("Customization/", logoFile.FileId));
                                // Logo bytes go straight into the zip stream rather than through
                                // the text writer, because they are binary.
                                zip.Write(logoFile.Content, 0, logoFile.Content.Length);
                            }

                            zip.PutNextEntry("RequestorPages.json");
                            writer.WriteJson(requestor);

                            zip.PutNextEntry("WebServiceEndpoints.json");
                            writer.WriteJson(webService);
                        }
                    }
                    // Called only after the zip stream is disposed, so the archive's closing
                    // records are in the buffer.
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes one app's configuration into the archive, under a folder named by the app's
        /// persistent uid rather than its internal id, so the import can find the app again on
        /// another system.
        /// </summary>
        public void CreateAppConfigAsZip(RequestContext context, QName applicationId, ZipOutputStream zip,
            StreamWriter writer)
        {
            // The prototype fact is passed on so the app transfer manager can read the app's
            // prototype along with the instance.
            var qPrototype = context.Model.GetFact(applicationId, Names.Container.PrototypeId);
            var appConfiguration = _appTransferManager.GetApplicationTransferConfig(context, applicationId, qPrototype);
            var appUId = context.GetUId(applicationId);
            var root = Path.Combine("Apps/", appUId);
            TransferHelper.CreateApplicationZipStructure(writer, zip, root, appConfiguration);
        }

        /// <summary>
        /// Builds the workspace model and, through the ref list, an entry for every available
        /// container. Each entry carries its persistent uid (null if the Uid fact is missing), its
        /// internal id and its display name.
        /// </summary>
        public WorkspacesTransferModel GetMetamodel(RequestContext context, ref List<TransferInstance> apps)
        {
            var application = Platform.Core.Application.Instance;
            var workspacesInfo = application.ContainerManager.WorkspaceManager.ListAll(context);
            var workspaceIds = workspacesInfo.Select(x => x.GetValueOrDefault<string>("id")).ToList();
            var workspaces = BuildWorkspaceConfigModel(context, workspaceIds).ToList();
            // The container list is read through the ContainerEditor type, so ContainerManager
            // must be that type at run time or the cast throws.
            var idsRaw = ((ContainerEditor)application.ContainerManager).ListAvailableContainers(context);
            var ids = idsRaw.Select(x => x.GetValueOrDefault<string>("id")).ToList();
            foreach (var id in ids)
            {
                var uid = context.Model.GetFact(id.ToQName(), Names.Common.Uid);
                var name = Serializer.GetInstanceName(context, id);
                var appInfo = new TransferInstance
                {
                    PersistentId = uid?.ToClientString(),
                    RelativeId = id,
                    Name = name
                };
                apps.Add(appInfo);
            }
            var result = new WorkspacesTransferModel
            {
                Version = application.UserDataManager.GetCurrentUserInfo(context)
                    .GetValueOrDefault<string>("version"),
                Workspaces = workspaces
            };
            return result;
        }

        /// <summary>
        /// For each workspace id, loads the workspace, converts it to the transfer model and
        /// attaches its security roles from the "roles" list of its security configuration.
        /// </summary>
        private IEnumerable<WorkspaceConfigModel> BuildWorkspaceConfigModel(RequestContext context,
            IEnumerable<string> workspaceIds)
        {
            var result = new List<WorkspaceConfigModel>();
            foreach (var id in workspaceIds)
            {
                var workspaceInfo = Platform.Core.Application.Instance.ContainerManager.WorkspaceManager.Get(context, id);
                var workspaceModel = workspaceInfo.ToWorkspaceConfigModel(context);
                var securityConfig =
                    Platform.Core.Application.Instance.ContainerSecurityManager.GetSecurityConfiguration(context,
                        workspaceModel.Id.ToQName());
                var roles = securityConfig.GetAsEnumerable<Dictionary<string, object>>("roles");
                workspaceModel.SecurityRoles = roles.Select(x => x.ToRoleTransferModel());
                result.Add(workspaceModel);
            }
            return result;
        }

        /// <summary>
        /// Returns null when the account manager lists no groups at all, and skips any group whose
        /// configuration comes back null.
        /// </summary>
        private List<GroupTransferModel> GetGroupsSettings(RequestContext context)
        {
            var app = Platform.Core.Application.Instance;
            var groupsConfig = app.AccountManager.ListGroups(context);
            var groupConfiguration = new List<GroupTransferModel>();
            if (groupsConfig == null) return null;
            // Only the ids are taken from the list; the full settings for each group are loaded
            // one at a time below.
            var ids = groupsConfig.Select(x => x.GetValueOrDefault<string>("id"));
            foreach (var id in ids)
            {
                var groupconf = app.AccountManager.GetGroupConfiguration(context, id);
                if (groupconf != null)
                    groupConfiguration.Add(groupconf.DictionaryToGroupTransferModel());
            }
            return groupConfiguration;
        }

        /// <summary>
        /// Reads the active global configuration, or returns null when there is none.
        /// </summary>
        private GlobalConfigurationTransferModel GetGlobalConfiguration()
        {
            var global = Platform.Core.Application.Instance.ConfigManager.GetActiveConfiguration();
            if (global == null) return null;
            return global.DictionaryToGlobalConfiguration();
        }


        /// <summary>
        /// Returns the customization model and, through the out value, which of the three logo
        /// slots hold a file. Both are null when no customization configuration exists.
        /// </summary>
        private CustomizationTransferModel GetCustomizationConfig(RequestContext context,
            out CustomizationLogoFileConfiguration logoFileConfiguration)
        {
            logoFileConfiguration = null;
            var app = Platform.Core.Application.Instance;
            var customization = app.CustomizationManager.GetConfiguration(context);
            if (customization == null) return null;
            logoFileConfiguration = new CustomizationLogoFileConfiguration()
            {
                HasIcon = customization.GetValueOrDefault<bool>("hasIcon"),
                HasLargeLogo = customization.GetValueOrDefault<bool>("hasLargeLogo"),
                HasSmallLogo = customization.GetValueOrDefault<bool>("hasSmallLogo")
            };
            return customization.DictionaryToCustomizationTransferModel();
        }

        /// <summary>
        /// Loads the bytes of each logo whose flag is set and writes each new file id into
        /// configuration. For example, with only hasSmallLogo true, one file is returned and only
        /// SmallLogoFileId is set.
        /// </summary>
        private IEnumerable<CustomizationLogoFiles> GetCustomizationStreams(RequestContext context,
            CustomizationTransferModel configuration, CustomizationLogoFileConfiguration logoFileConfiguration)
        {
            var result = new List<CustomizationLogoFiles>();
            if (logoFileConfiguration.HasLargeLogo)
            {
                var logoFile = GetLogoFile(context, "largeLogo");
                result.Add(logoFile);
                configuration.LogoFileId = logoFile.FileId;
            }
            if (logoFileConfiguration.HasSmallLogo)
            {
                var smallLogoFile = GetLogoFile(context, "smallLogo");
                result.Add(smallLogoFile);
                configuration.SmallLogoFileId = smallLogoFile.FileId;
            }
            if (logoFileConfiguration.HasIcon)
            {
                var faviconFile = GetLogoFile(context, "icon");
                result.Add(faviconFile);
                configuration.FaviconFileId = faviconFile.FileId;
            }
            return result;
        }

        private CustomizationLogoFiles GetLogoFile(RequestContext context, string type)
        {
            // A new id in "N" format (32 hex digits, no dashes) is made on every call, so the logo
            // entry names differ between exports. The id also serves as the file name in the
            // upload folder on import.
            var id = Guid.NewGuid().ToString("N");
            byte[] content;
            using (var logoStream = Platform.Core.Application.Instance.CustomizationManager.GetLogo(context, type))
            using (var memoryStream = new MemoryStream())
            {
                memoryStream.Seek(0, SeekOrigin.Begin);
                // The logo stream is copied whole into memory so it can be written as one zip
                // entry.
                logoStream.CopyTo(memoryStream);
                content = memoryStream.ToArray();
            }
            var result = new CustomizationLogoFiles(type, content, id);
            return result;
        }

        /// <summary>
        /// Finds every subject typed as a requestor workspace, loads each one and skips those the
        /// requestor manager returns as null.
        /// </summary>
        private IEnumerable<RequestorTransferModel> GetRequestorPagesSettings(RequestContext context)
        {
            var application = Platform.Core.Application.Instance;
            var result = new List<RequestorTransferModel>();
            var requestorSubjects =
                context.Model.GetSubjects(Calbetro.Logics.Names.Common.A, Names.Requestor.RequestorWorkspaceClass);
            foreach (var requestorSubject in requestorSubjects)
            {
                var requestorWorkspace = application.RequestorManager.GetRequestorWorkspace(context, requestorSubject);
                if (requestorWorkspace != null)
                {
                    result.Add(requestorWorkspace.ToTransferRequestorModel(context));
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the web service endpoints, then loads each endpoint's full configuration by id.
        /// Any endpoint whose configuration is missing or fails to convert is left out.
        /// </summary>
        private List<WebServiceEndpointTransferConfiguration> GetWebServiceConfiguration(RequestContext context)
        {
            var application = Tracker.Core.Application.Instance;
            var endpoints = application.WebServiceCallManager.ListEndpoints(context).ToList();
            var configuration = new List<WebServiceEndpointTransferConfiguration>();
            foreach (var endpoint in endpoints)
            {
                var endpointConfiguration = application.WebServiceCallManager.GetEndpointConfiguration(context, endpoint.Id);
                var endpointConfig = endpointConfiguration?.ToTransferEndpointConfigurationModel();
                if (endpointConfig != null) configuration.Add(endpointConfig);
            }
            return configuration;
        }

        /// <summary>
        /// Reads the archive twice, first for the workspace model and then for everything else, and
        /// then applies the result in one transaction. Returns the per-item errors.
        /// </summary>
        public IEnumerable<ImportError> Import(Stream file, SystemImportConfiguration configuration)
        {
            try
            {
                // A ZipException in this first read, for instance from a file that is not a zip,
                // is reported as a wrong import file format.
                ParseConfiguration(file);
            }
            catch (ZipException)
            {
                throw new WrongImportFileFormatException();
            }
            var settings = ClientJsonSerializer.GetSerializerSettings();
            // The activity converter is added to the shared client serializer settings at most
            // once, so repeated imports do not stack duplicate converters.
            if (!settings.Converters.OfType<ActivityTransferConverter>().Any())
            {
                settings.Converters.Add(new ActivityTransferConverter());
                ClientJsonSerializer.SetSerializerSettings(settings);
            }
            var transferModel = CreateImportConfiguration(configuration, file);
            return Import(transferModel);
        }

        /// <summary>
        /// Only Workspaces.json is kept, in WorkspacesConfig; every other entry is extracted and
        /// discarded.
        /// </summary>
        public void ParseConfiguration(Stream importedFile)
        {
            using (var zip = ZipFile.Read(importedFile))
            {
                var entries = zip.Entries;
                foreach (var entry in entries)
                {
                    var memoryStream = new MemoryStream();
                    entry.Extract(memoryStream);
                    var name = entry.FileName;
                    // Rewinds the buffer after extraction so deserialization starts at the
                    // beginning.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    if (name.Equals("Workspaces.json"))
                    {
                        WorkspacesConfig = memoryStream.ToObject<WorkspacesTransferModel>();
                    }
                    memoryStream.Close();
                }
            }
        }

        /// <summary>
        /// Builds the settings used for every app in a system import: all parts of the app are
        /// included, and conflicts are resolved by rewriting the existing data.
        /// </summary>
        private ImportConfigurationModel CreateAppImportConfigurationModel()
        {
            return new ImportConfigurationModel
            {
                Settings = new ImportConfigurationSettingsModel
                {
                    ImportDashboards = true,
                    ImportEmailNotification = true,
                    ImportExportTemplates = true,
                    ImportForm = true,
                    ImportLists = true,
                    ImportProperties = true,
                    ImportSecurity = true,
                    ImportWorkflow = true,
                    ImportEventTriggers = true
                },
                Resolve = ImportConflictResolveType.Rewrite
            };
        }

        /// <summary>
        /// Walks the archive entries and sorts them into the transfer model. App entries are
        /// grouped by uid folder into ApplicationImportConfig objects, and binary stream and logo
        /// entries are saved to the upload folder.
        /// </summary>
        public SystemTransferModel CreateImportConfiguration(SystemImportConfiguration configuration, Stream importedFile)
        {
            var transferModel = new SystemTransferModel();

            // The stream was already read by ParseConfiguration, so it is rewound before the
            // second read.
            importedFile.Seek(0, SeekOrigin.Begin);
            using (var zip = ZipFile.Read(importedFile))
            {
                var applicationConfigurations = new Dictionary<string, ApplicationImportConfig>();
                var entries = zip.Entries;
                foreach (var entry in entries)
                {
                    // Folder entries such as "Apps/" carry no content and are skipped.
                    if (entry.IsDirectory)
                    {
                        continue;
                    }

                    var memoryStream = new MemoryStream();
                    entry.Extract(memoryStream);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    var name = entry.FileName;
                    // Customization entries are handled only when the caller asked for
                    // customization settings. Otherwise they fall through, match no case below and
                    // are ignored.
                    if (configuration.ImportCustomizationSettings && name.StartsWith("Customization/"))
                    {
                        if (name.Equals("Customization/Customization.json"))
                        {
                            transferModel.CustomizationConfiguration = memoryStream.ToObject<CustomizationTransferModel>();
                        }
                        else
                        {
                            // Strips the folder prefix, so "Customization/<id>" is saved as "<id>"
                            // in the upload folder, the name later passed to SetLogo.
                            var fileName = name.Substring("Customization/".Length);
                            using (var saveStream = new FileStream(GetUploadFilePath(fileName), FileMode.Create))
                            {
                                memoryStream.WriteTo(saveStream);
                            }
                        }
                    }
                    else if (name.StartsWith("Apps/"))
                    {
                        // The second path segment is the app's uid folder; for example
                        // "Apps/abc/Streams/f.bin" gives "abc".
                        var appId = name.Split('/').ElementAt(1);
                        var settings = CreateAppImportConfigurationModel();
                        if (settings == null)
                        {
                            throw new ApplicationTransferDataMissingException(appId, null);
                        }

                        // The first entry seen for a uid creates its config, and later entries for
                        // the same uid add to that config.
                        if (!applicationConfigurations.Keys.Contains(appId))
                        {
                            applicationConfigurations.Add(appId, new ApplicationImportConfig());
                        }
                        var appImportConfig = applicationConfigurations[appId];
                        var singleName = Path.GetFileName(name);
                        // Stream files are saved by their bare file name, so two apps with a
                        // stream of the same name write to the same upload file.
                        if (name.Contains("Streams/"))
                        {
                            using (var saveStream = new FileStream(GetUploadFilePath(singleName), FileMode.Create))
                            {
                                memoryStream.WriteTo(saveStream);
                            }
                        }

                        var appManager = new AppTransferManager();
                        // Each JSON file of an app is parsed by its file name into the app's
                        // import config, and the bare name decides which part of the app it fills.
                        if (name.EndsWith(".json"))
                        {
                            appManager.CreateApplicationImportJsonConfig(memoryStream, singleName, settings, ref appImportConfig, true);
                        }
                    }
                    // Matched on the full entry name, so only root-level files hit these cases;
                    // nested names such as "Apps/.../x.json" match none.
                    switch (name)
                    {
                        case "Workspaces.json":
                            // Prefers the model read in the first pass and parses the entry again
                            // only when that field is null.
                            transferModel.Workspaces = WorkspacesConfig ?? memoryStream.ToObject<WorkspacesTransferModel>();
                            break;
                        case "Users.json":
                            transferModel.Users = memoryStream.ToObject<IEnumerable<TransferUserModel>>();
                            break;
                        case "Properties.json":
                            transferModel.Properties = memoryStream.ToObject<IEnumerable<ImportPropertyModel>>();
                            break;
                        case "WebServiceEndpoints.json":
                            transferModel.WebCallEndpointConfiguration = memoryStream.ToObject<IEnumerable<WebServiceEndpointTransferConfiguration>>();
                            break;
                        case "Groups.json":
                            transferModel.Groups = memoryStream.ToObject<IEnumerable<GroupTransferModel>>();
                            break;
                        case "Global.json":
                            // Global settings and requestor pages are taken only when their flags
                            // are set. Workspaces, users, properties, endpoints and groups are
                            // always taken when present.
                            if (configuration.ImportGlobalSettings)
                            {
                                transferModel.GlobalConfiguration = memoryStream.ToObject<GlobalConfigurationTransferModel>();
                            }
                            break;
                        case "RequestorPages.json":
                            if (configuration.ImportRequestorPagesSettings)
                            {
                                transferModel.RequestorPagesConfiguration =
                                    memoryStream.ToObject<IEnumerable<RequestorTransferModel>>().ToList();
                            }
                            break;
                    }
                    memoryStream.Close();
                }
                // Every app folder found becomes one entry, even when no JSON file in it was read.
                transferModel.Applications = applicationConfigurations.Values;
            }
            return transferModel;
        }

        /// <summary>
        /// Maps a file name from the archive to a full path in the upload folder, falling back to
        /// the working folder when none is configured. The path is rejected unless it resolves
        /// inside that folder. For example, with base "/data/up", the name "../x" resolves to
        /// "/data/x", which lacks the prefix "/data/up/", so the import fails.
        /// </summary>
        private static string GetUploadFilePath(string fileName)
        {
            var uploadDir = WebConfiguration.UploadDir;
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(uploadDir) ? "." : uploadDir);
            // The trailing separator is added so that a sibling folder such as "/data/upload2"
            // does not pass as a match for "/data/up".
            var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseDir
                : baseDir + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            // The comparison ignores case, so paths that differ from the base only in letter case
            // are accepted.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new WrongImportFileFormatException();
            }
            return fullPath;
        }

        /// <summary>
        /// Applies the model in a fixed order. Workspaces come before apps, because new apps are
        /// linked to workspaces looked up by persistent uid. Requestor pages come after apps,
        /// because they look up app containers.
        /// </summary>
        public IEnumerable<ImportError> Import(SystemTransferModel transferModel)
        {
            var importErrors = new List<ImportError>();
            var app = Platform.Core.Application.Instance;
            using (var ctx = app.CreateTransactionContext(RequestContext.RequestOptions.Default))
            {
                // An empty workspace list is skipped like a missing one.
                if (transferModel.Workspaces != null && transferModel.Workspaces.Workspaces.Any())
                {
                    var workspacesErrors = ImportWorkspaces(ctx, transferModel.Workspaces.Workspaces);
                    importErrors.AddRange(workspacesErrors);
                }
                if (transferModel.WebCallEndpointConfiguration != null)
                {
                    var webCallErrors = ImportWebCallConfiguration(ctx, transferModel.WebCallEndpointConfiguration);
                    importErrors.AddRange(webCallErrors);
                }
                if (transferModel.Applications != null)
                {
                    var appErrors = ImportApps(ctx, transferModel);
                    importErrors.AddRange(appErrors);
                }
                if (transferModel.GlobalConfiguration != null)
                {
                    var globalConfigErrors = ImportGlobalConfiguration(ctx, transferModel.GlobalConfiguration);
                    importErrors.AddRange(globalConfigErrors);
                }
                if (transferModel.CustomizationConfiguration != null)
                {
                    var customizationErrors = ImportCustomizationConfiguration(ctx, transferModel.CustomizationConfiguration);
                    importErrors.AddRange(customizationErrors);
                }
                // Requestor pages also need the applications list, which they use to find each
                // app's prototype kind.
                if (transferModel.RequestorPagesConfiguration != null && transferModel.Applications != null)
                {
                    var requestorErrors = ImportRequestorPagesSettings(ctx, transferModel);
                    importErrors.AddRange(requestorErrors);
                }

                // All parts share one transaction, so a single error anywhere leaves every change
                // uncommitted, although all parts are still attempted and their errors reported.
                if (importErrors.Count == 0)
                {
                    ctx.Commit();
                }
            }
            return importErrors;
        }

        /// <summary>
        /// Matches each workspace by its persistent uid: an existing workspace gets its name and
        /// description updated, and a missing one is created with that uid. A failure in one
        /// workspace is recorded and does not stop the rest.
        /// </summary>
        private IEnumerable<ImportError> ImportWorkspaces(RequestContext ctx, IEnumerable<WorkspaceConfigModel> workspaces)
        {
            var app = Platform.Core.Application.Instance;
            var importErrors = new List<ImportError>();
            foreach (var workspace in workspaces)
            {
                try
                {
                    var wsId = ctx.GetSubjectByPesistentId(Names.Workspace.WorkspaceTemplate, workspace.UId);
                    var content = new Dictionary<string, object>
                    {
                        { "name", workspace.Name },
                        { "description", workspace.Description }
                    };
                    if (wsId != null)
                    {
                        app.ContainerManager.WorkspaceManager.Edit(ctx, wsId.ToClientString(), content);
                    }
                    else
                    {
                        // The uid is added only when creating, so a later export and import can
                        // find the same workspace again.
                        content.Add("uid", workspace.UId);
                        wsId = app.ContainerManager.WorkspaceManager.Create(ctx, null, null, content);
                    }
                    if (workspace.SecurityRoles != null)
                    {
                        // Roles are replaced only when the archive carries a role list; a null
                        // list leaves existing security unchanged.
                        app.ContainerSecurityManager.SetSecurityConfiguration(ctx, wsId, workspace.SecurityRoles.Select(x => x.RoleTransferModelToDictionary()));
                    }
                }
                catch (Exception ex)
                {
                    importErrors.Add(ExceptionHandler(ex, TransferredObject.Workspace, workspace.Id.ToQName(), workspace.UId, workspace.Name));
                }
            }
            return importErrors;
        }

        /// <summary>
        /// Replaces the active global configuration with the imported one, turning any failure into
        /// a single error.
        /// </summary>
        private IEnumerable<ImportError> ImportGlobalConfiguration(RequestContext ctx, GlobalConfigurationTransferModel config)
        {
            var importErrors = new List<ImportError>();
            try
            {
                Platform.Core.Application.Instance.ConfigManager.SetActiveConfiguration(config.GlobalConfigurationTransferModelToDictionary());
            }
            catch (Exception ex)
            {
                importErrors.Add(ExceptionHandler(ex, TransferredObject.Global));
            }
            return importErrors;
        }

        /// <summary>
        /// Works in three passes. The first imports each app and records its event triggers,
        /// properties and transfer context. The second applies instance properties to each imported
        /// app's prototype. The third imports event triggers. The later passes run only for apps
        /// that imported without error, since only those are added to importedApps.
        /// </summary>
        private IEnumerable<ImportError> ImportApps(RequestContext ctx, SystemTransferModel transferModel)
        {
            var importErrors = new List<ImportError>();
            var importedApps = new Dictionary<AppConfig, ImportConfiguration>();
            // The map links user and group ids from the source system to ids on this system, so
            // references inside app data can be rewritten.
            var users = CreateUsersMap(ctx, transferModel.Users, transferModel.Groups);
            foreach (var application in transferModel.Applications)
            {

                try
                {
                    var appId = application.Config.InstanceId.ToClientString();
                    var appName = application.Config.AppName;
                    var settings = CreateAppImportConfigurationModel();
                    if (settings == null)
                    {
                        throw new ApplicationTransferDataMissingException(appId, appName);
                    }
                    var appInstance = application as ApplicationImportConfig;
                    if (appInstance == null)
                    {
                        throw new WrongTransferConfigException(appId, appName);
                    }
                    appInstance.Users = transferModel.Users;
                    var needWorkspaceuId = false;
                    var containerType = TransferHelper.GetContainerTypePredicate(appInstance.Config.PrototypeType);
                    var containerSubject = ctx.GetSubjectByPesistentId(containerType, appInstance.Config.InstanceId.ToClientString());
                    // When no container has the app's persistent id, the app is new. It is then
                    // linked to every imported workspace whose Applications list holds its id, and
                    // each of those workspaces is resolved to its current subject through its uid.
                    if (containerSubject == null)
                    {
                        var workspacesId = transferModel.Workspaces.Workspaces
                            .Where(workspace => workspace.Applications.Contains(application.Config.InstanceId.ToClientString()))
                            .Select(workspace => workspace.UId).ToList()
                            .Select(x => ctx.GetSubjectByPesistentId(Names.Workspace.WorkspaceTemplate, x).ToClientString()).ToList();

                        settings.WorkspaceId = workspacesId;
                        needWorkspaceuId = true;
                    }
                    var resAppConfig =
                        _appTransferManager.ImportApp(ctx, settings, appInstance, true, users, needWorkspaceuId);
                    // Keyed by the config the import returns; the later passes need its prototype
                    // id, container and name.
                    importedApps.Add(resAppConfig, new ImportConfiguration
                    {
                        EventTriggers = appInstance.EventTriggers,
                        Properties = appInstance.Properties,
                        TransferContext = ctx.TransferContext
                    });
                }
                catch (Exception ex)
                {
                    importErrors.Add(ExceptionHandler(ex, TransferredObject.Application, application.Config.Container.ToQName(),
                        application.Config.InstanceId.ToClientString(), application.Config.AppName));
                }
            }
            foreach (var item in importedApps)
            {
                try
                {
                    // Only properties of type "instanceProperty" are applied here, each set on the
                    // prototype the app import returned.
                    var instProps = item.Value.Properties.Where(x => x.Type.Equals("instanceProperty"));

                    foreach (var property in instProps)
                    {
                        var propConfiguration = TransferExtensions.ToPropertyConfiguration(property, ctx);
                        Platform.Core.Application.Instance.PrototypePropertyManager.SetPropertyConfiguration(ctx, propConfiguration,
                            item.Key.PrototypeId);
                    }
                }
                catch (Exception ex)
                {
                    importErrors.Add(ExceptionHandler(ex, TransferredObject.Application, item.Key.Container.ToQName(),
                        item.Key.InstanceId.ToClientString(), item.Key.AppName));
                }
            }

            foreach (var item in importedApps)
            {
                    try
                    {
                        // Apps without triggers are skipped, leaving the context's transfer
                        // context untouched.
                        if (!item.Value.EventTriggers.Any())
                        {
                            continue;
                        }
                        ctx.TransferContext = item.Value.TransferContext;
                        _appTransferManager.ImportEventTriggers(ctx, item.Value.EventTriggers, item.Key.PrototypeId);
                    }
                    catch (Exception ex)
                    {
                        importErrors.Add(ExceptionHandler(ex, TransferredObject.Application, item.Key.Container.ToQName(),
                            item.Key.InstanceId.ToClientString(), item.Key.AppName));
                    }
            }
            return importErrors;
        }
        /// <summary>
        /// Saves each endpoint configuration, skipping null entries and recording a separate error
        /// for each endpoint that fails.
        /// </summary>
        private IEnumerable<ImportError> ImportWebCallConfiguration(RequestContext ctx,
            IEnumerable<WebServiceEndpointTransferConfiguration> configuration)
        {
            var importErrors = new List<ImportError>();
            foreach (var endpointConfig in configuration.Where(x => x != null))
            {
                try
                {
                    Tracker.Core.Application.Instance.WebServiceCallManager.SetEndpointConfiguration(ctx,
                        endpointConfig.ToTransferEndpointConfigurationDomainModel());
                }
                catch (Exception ex)
                {
                    importErrors.Add(ExceptionHandler(ex, TransferredObject.WebServiceEndpoint, endpointConfig.Id.ToQName(),
                        endpointConfig.Uid, endpointConfig.Name));
                }
            }
            return importErrors;
        }

        /// <summary>
        /// Starts from the user map built by the app transfer manager, then adds each imported
        /// group whose name matches an existing group here, ignoring case. For example, a source
        /// group "Support" with id g1 maps to the local "support" group's id. An id already in the
        /// map is not overwritten, and group matching is skipped when either side has no groups.
        /// </summary>
        private Dictionary<string, string> CreateUsersMap(RequestContext ctx,
            IEnumerable<TransferUserModel> transferedUsers, IEnumerable<GroupTransferModel> transferedGroups)
        {
            var usersMap = _appTransferManager.CreateUsersMap(ctx, transferedUsers);
            var groups = Platform.Core.Application.Instance.AccountManager.ListGroups(ctx);
            if (groups == null || transferedGroups == null)
            {
                return usersMap;
            }
            var groupMap = groups.Select(x => new InstanceData
            {
                Id = x.GetValueOrDefault<string>("id").ToQName(),
                Name = x.GetValueOrDefault<string>("groupName")
            }).ToList();
            foreach (var group in transferedGroups)
            {
                string newId = null;
                if (!string.IsNullOrWhiteSpace(group.Name))
                {
                    newId = groupMap.Where(x => string.Compare(x.Name, group.Name, StringComparison.CurrentCultureIgnoreCase) == 0)
                        .Select(x => x.Id).FirstOrDefault().ToClientString();
                }
                if (!string.IsNullOrWhiteSpace(newId))
                {
                    if (!usersMap.Keys.Contains(group.Id))
                    {
                        usersMap.Add(group.Id, newId);
                    }
                }
            }
            return usersMap;
        }

        /// <summary>
        /// Applies the three logo slots and then the configuration, all in one try. The first
        /// failure stops the remaining steps and produces a single error.
        /// </summary>
        private IEnumerable<ImportError> ImportCustomizationConfiguration(RequestContext ctx,
            CustomizationTransferModel model)
        {
            var importErrors = new List<ImportError>();
            var app = Platform.Core.Application.Instance;
            try
            {
                if (model.LogoFileId != null)
                {
                    // The ids are the file names saved into the upload folder by
                    // CreateImportConfiguration.
                    app.CustomizationManager.SetLogo(ctx, "largeLogo", model.LogoFileId);
                }
                if (model.SmallLogoFileId != null)
                {
                    app.CustomizationManager.SetLogo(ctx, "smallLogo", model.SmallLogoFileId);
                }
                if (model.FaviconFileId != null)
                {
                    app.CustomizationManager.SetLogo(ctx, "icon", model.FaviconFileId);
                }
                app.CustomizationManager.SetConfiguration(ctx, model.CustomizationTransferModelToDictionary());
            }
            catch (Exception ex)
            {
                importErrors.Add(ExceptionHandler(ex, TransferredObject.Customization));
            }
            return importErrors;
        }

        /// <summary>
        /// Rebuilds each requestor workspace. Its apps are resolved through their persistent ids
        /// and it is then matched by its own uid to decide between create and edit. If any app of a
        /// requestor cannot be found, that whole requestor is recorded as an error.
        /// </summary>
        private IEnumerable<ImportError> ImportRequestorPagesSettings(RequestContext ctx,
            SystemTransferModel settings)
        {
            var app = Platform.Core.Application.Instance;
            var importErrors = new List<ImportError>();
            var requestors = settings.RequestorPagesConfiguration;
            var importedApplications = settings.Applications.ToArray();
            foreach (var requestor in requestors)
            {
                try
                {
                    var requestorApplications = new List<RequestorApplication>();
                    foreach (var application in requestor.Applications)
                    {
                        var appConfig = importedApplications.FirstOrDefault(x =>
                            x.Config.InstanceId.ToClientString().Equals(application.PersistentId));
                        // The prototype kind is taken from the archive's app config when the app
                        // was in the archive; otherwise the default kind decides which container
                        // type is searched.
                        var containerType = TransferHelper.GetContainerTypePredicate(appConfig != null
                            ? appConfig.Config.PrototypeType
                            : default(PrototypeKind));
                        var requestorApplication = ctx.GetSubjectByPesistentId(containerType, application.PersistentId);
                        if (requestorApplication == null)
                        {
                            throw new ApplicationWithThisUIdNotFoundException(application.PersistentId);
                        }
                        requestorApplications.Add(new RequestorApplication { Container = requestorApplication });
                    }
                    var requestorWorkspace = new RequestorWorkspace
                    {
                        Description = requestor.Description,
                        Title = requestor.Title,
                        Applications = requestorApplications,
                        Uid = requestor.UId
                    };
                    var requestorWorkspaceSubject =
                        ctx.GetSubjectByPesistentId(Names.Requestor.RequestorWorkspaceClass, requestor.UId);
                    if (requestorWorkspaceSubject == null)
                    {
                        app.RequestorManager.CreateRequestorWorkspace(ctx, requestorWorkspace);
                    }
                    else
                    {
                        // Editing needs the existing subject id; the uid alone only selects
                        // between create and edit.
                        requestorWorkspace.Id = requestorWorkspaceSubject;
                        app.RequestorManager.EditRequestorWorkspace(ctx, requestorWorkspace, false);
                    }
                }
                catch (Exception ex)
                {
                    importErrors.Add(ExceptionHandler(ex, TransferredObject.Requestor, requestor.Id, null, requestor.Title));
                }
            }
            return importErrors;
        }

        /// <summary>
        /// Builds an ImportError for a failed item. A PlatformException keeps its own message. Any
        /// other exception is replaced by a generic server error text and logged as a warning with
        /// the item's id, uid and name.
        /// </summary>
        private ImportError ExceptionHandler(Exception ex, TransferredObject type, QName id = null,
            string uid = null, string name = null)
        {
            ImportError error;
            // The error is created without identity details only when all three are null. If id is
            // null while a uid or name is given, id.ToClientString() still runs on the null id.
            if (name == null && id == null && uid == null)
            {
                error = new ImportError();
            }
            else
            {
                error = new ImportError(id.ToClientString(), uid, name);
            }
            error.Type = type;
            if (ex is PlatformException)
            {
                error.ErrorMessage = ex.Message;
            }
            else
            {
                error.ErrorMessage = TransferResources.ServerError;
                Log.Instance.Warn($"System transfer error. Transfered object [id: {id}, uid: {uid}, name: {name}]", ex);
            }
            return error;
        }

        /// <summary>
        /// One logo file loaded for export: its slot type, its raw bytes and the generated id used
        /// as its zip entry name.
        /// </summary>
        private class CustomizationLogoFiles
        {
            public string Type { get; set; }
            public byte[] Content { get; set; }
            public string FileId { get; set; }

            public CustomizationLogoFiles(string type, byte[] content, string fileId)
            {
                Type = type;
                Content = content;
                FileId = fileId;
            }
        }

        /// <summary>
        /// Which logo slots the customization configuration marks as holding a file, read from its
        /// hasIcon, hasLargeLogo and hasSmallLogo values.
        /// </summary>
        private class CustomizationLogoFileConfiguration
        {
            public bool HasIcon { get; set; }
            public bool HasLargeLogo { get; set; }
            public bool HasSmallLogo { get; set; }
        }

        /// <summary>
        /// Data kept for one imported app between the first pass of ImportApps and the later passes
        /// that apply its properties and event triggers.
        /// </summary>
        private class ImportConfiguration
        {
            public IEnumerable<EventTriggerTransferModel> EventTriggers { get; set; }
            public IEnumerable<ImportPropertyModel> Properties { get; set; }
            public TransferContext TransferContext { get; set; }
        }
    }
}
