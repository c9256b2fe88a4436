// Stand-in for the Calbetro platform (not its code): the platform application and its managers, in memory.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;
using Newtonsoft.Json.Linq;

namespace Calbetro.Platform.Core
{
    public class Application
    {
        static Application()
        {
            // DotNetZip reads and writes entry names in IBM437.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Application Instance { get; private set; } = new Application();

        /// <summary>
        /// Starts a new, empty platform.
        /// </summary>
        public static void Reset()
        {
            Instance = new Application();
        }

        internal PlatformData Data = new PlatformData();

        public AccountManager AccountManager { get; } = new AccountManager();
        public ContainerEditor ContainerManager { get; } = new ContainerEditor();
        public ContainerSecurityManager ContainerSecurityManager { get; } = new ContainerSecurityManager();
        public ConfigManager ConfigManager { get; } = new ConfigManager();
        public CustomizationManager CustomizationManager { get; } = new CustomizationManager();
        public RequestorManager RequestorManager { get; } = new RequestorManager();
        public UserObjectManager UserObjectManager { get; } = new UserObjectManager();
        public PrototypeManager PrototypeManager { get; } = new PrototypeManager();
        public PrototypePropertyManager PrototypePropertyManager { get; } = new PrototypePropertyManager();
        public FormLayoutManager FormLayoutManager { get; } = new FormLayoutManager();
        public ActivityManager ActivityManager { get; } = new ActivityManager();
        public DataSetManager DataSetManager { get; } = new DataSetManager();
        public DatasetConfigurationManager DatasetConfigurationManager { get; } = new DatasetConfigurationManager();
        public ExportTemplateManager ExportTemplateManager { get; } = new ExportTemplateManager();
        public UserDataManager UserDataManager { get; } = new UserDataManager();

        public RequestContext CreateTransactionContext()
        {
            return CreateTransactionContext(RequestContext.RequestOptions.Default);
        }

        public RequestContext CreateTransactionContext(RequestContext.RequestOptions options)
        {
            return new RequestContext(Data.Copy());
        }

        public RequestContext CreateQueryContext(RequestContext.RequestOptions options)
        {
            return new RequestContext(Data.Copy());
        }
    }

    public class AccountManager
    {
        public IEnumerable<IDictionary<string, object>> ListAccounts(RequestContext context)
        {
            return List(context, Names.Account.AccountClass);
        }

        public IEnumerable<IDictionary<string, object>> ListGroups(RequestContext context)
        {
            return List(context, Names.Account.Group);
        }

        public IDictionary<string, object> GetGroupConfiguration(RequestContext context, string id)
        {
            return context.Load<Dictionary<string, object>>(id.ToQName());
        }

        /// <summary>Creates an account: id, fullName, mbox.</summary>
        public QName CreateAccount(RequestContext context, IDictionary<string, object> account)
        {
            return Create(context, Names.Account.AccountClass, account, "fullName");
        }

        /// <summary>Creates a group: id, groupName.</summary>
        public QName CreateGroup(RequestContext context, IDictionary<string, object> group)
        {
            return Create(context, Names.Account.Group, group, "groupName");
        }

        private static QName Create(RequestContext context, QName type, IDictionary<string, object> data, string nameKey)
        {
            var id = data.GetValueOrDefault<string>("id").ToQName() ?? context.NewId("account");
            context.SetInstance(id, type, null, data.GetValueOrDefault<string>(nameKey));
            context.Save(id, new Dictionary<string, object>(data) { ["id"] = id.LocalName });
            return id;
        }

        private static IEnumerable<IDictionary<string, object>> List(RequestContext context, QName type)
        {
            return context.Model.GetSubjects(Logics.Names.Common.A, type)
                .Select(x => (IDictionary<string, object>)context.Load<Dictionary<string, object>>(x)).ToList();
        }
    }

    /// <summary>
    /// The applications (containers) and workspaces. A container's record holds its settings.
    /// </summary>
    public class ContainerEditor
    {
        public LibraryManager LibraryManager { get; } = new LibraryManager();
        public TaskContainerManager TaskContainerManager { get; } = new TaskContainerManager();
        public WorkspaceManager WorkspaceManager { get; } = new WorkspaceManager();

        public IDictionary<string, object> GetAbstractContainer(RequestContext context, string id)
        {
            return context.Load<Dictionary<string, object>>(id.ToQName()) ?? throw new ObjectNotFoundException(id);
        }

        public IEnumerable<IDictionary<string, object>> ListAvailableContainers(RequestContext context)
        {
            return context.Model.GetSubjects(Logics.Names.Common.A, Names.Container.Template)
                .Select(x => (IDictionary<string, object>)new Dictionary<string, object> { { "id", x.LocalName } }).ToList();
        }

        /// <summary>
        /// Creates a container of the class: name, description, uid, prototypeId, workspace (ids).
        /// </summary>
        internal static string Create(RequestContext context, QName type, string prefix, string id, IDictionary<string, object> config)
        {
            var qId = CreateRecord(context, id.ToQName() ?? context.NewId(prefix), type, config);
            context.Model.Add(qId, Logics.Names.Common.A, Names.Container.Template);
            context.Model.Add(qId, Names.Container.PrototypeId, config.GetValueOrDefault<string>("prototypeId").ToQName());
            foreach (var workspace in config.GetAsEnumerable<string>("workspace"))
            {
                var record = context.Load<Dictionary<string, object>>(workspace.ToQName()) ?? throw new ObjectNotFoundException(workspace);
                record["item"] = record.GetObjects("item").Append(new Dictionary<string, object> { { "id", qId.LocalName } }).ToList();
                context.Save(workspace.ToQName(), record);
            }
            return qId.LocalName;
        }

        internal static QName CreateRecord(RequestContext context, QName id, QName type, IDictionary<string, object> config)
        {
            context.SetInstance(id, type, config.GetValueOrDefault<string>("uid") ?? RequestContext.NewUid(), config.GetValueOrDefault<string>("name"));
            context.Model.Add(id, Names.Container.Security, context.NewId("security"));
            context.Save(id, new Dictionary<string, object>(config) { ["id"] = id.LocalName, ["uid"] = context.GetUId(id) });
            return id;
        }

        internal static void Edit(RequestContext context, QName id, IDictionary<string, object> settings)
        {
            var record = context.Load<Dictionary<string, object>>(id) ?? throw new ObjectNotFoundException(id.ToClientString());
            foreach (var setting in settings)
                record[setting.Key] = setting.Value;
            context.SetInstance(id, null, null, record.GetValueOrDefault<string>("name"));
            context.Save(id, record);
        }
    }

    public class LibraryManager
    {
        /// <param name="isSystem">Not used by the stand-in.</param>
        public string Create(RequestContext context, string id, IDictionary<string, object> config, bool isSystem)
        {
            return ContainerEditor.Create(context, Names.Library.LibraryTemplate, "library", id, config);
        }

        public void Edit(RequestContext context, QName id, IDictionary<string, object> settings)
        {
            ContainerEditor.Edit(context, id, settings);
        }
    }

    public class TaskContainerManager
    {
        /// <summary>A task container created without a prototypeId gets a prototype of its own, named as the container.</summary>
        public string Create(RequestContext context, string id, IDictionary<string, object> config)
        {
            if (config.GetValueOrDefault<string>("prototypeId") == null)
                config = new Dictionary<string, object>(config)
                {
                    ["prototypeId"] = Application.Instance.PrototypeManager.Create(context, null, Names.UserObject.UserObjectTemplate,
                        new Dictionary<string, object> { { "name", config.GetValueOrDefault<string>("name") } }).LocalName
                };
            return ContainerEditor.Create(context, Names.Task.TaskContainerTemplate, "tasks", id, config);
        }

        public void Edit(RequestContext context, QName id, IDictionary<string, object> settings)
        {
            ContainerEditor.Edit(context, id, settings);
        }
    }

    public class WorkspaceManager
    {
        public IEnumerable<IDictionary<string, object>> ListAll(RequestContext context)
        {
            return context.Model.GetSubjects(Logics.Names.Common.A, Names.Workspace.WorkspaceTemplate)
                .Select(x => Get(context, x.LocalName)).ToList();
        }

        /// <summary>The workspace: id, name, description, uid and its applications under item.</summary>
        public IDictionary<string, object> Get(RequestContext context, string id)
        {
            return context.Load<Dictionary<string, object>>(id.ToQName()) ?? throw new ObjectNotFoundException(id);
        }

        /// <param name="templateId">Not used by the stand-in, which has no workspace templates.</param>
        public QName Create(RequestContext context, QName id, QName templateId, IDictionary<string, object> content)
        {
            return ContainerEditor.CreateRecord(context, id ?? context.NewId("workspace"), Names.Workspace.WorkspaceTemplate, content);
        }

        public void Edit(RequestContext context, string id, IDictionary<string, object> content)
        {
            ContainerEditor.Edit(context, id.ToQName(), content);
        }
    }

    /// <summary>
    /// The roles of a container or workspace, kept under its security node.
    /// </summary>
    public class ContainerSecurityManager
    {
        public IEnumerable<IDictionary<string, object>> GetContainerRoles(RequestContext context, QName security)
        {
            return context.Load<List<Dictionary<string, object>>>(security) ?? new List<Dictionary<string, object>>();
        }

        public IDictionary<string, object> GetSecurityConfiguration(RequestContext context, QName container)
        {
            return new Dictionary<string, object>
            {
                { "roles", GetContainerRoles(context, context.Model.GetFact(container, Names.Container.Security)) }
            };
        }

        public void SetSecurityConfiguration(RequestContext context, QName container, IEnumerable<IDictionary<string, object>> roles)
        {
            var security = context.Model.GetFact(container, Names.Container.Security) ?? throw new ObjectNotFoundException(container.ToClientString());
            context.Save(security, roles);
        }
    }

    /// <summary>
    /// The global configuration; it lives outside transactions.
    /// </summary>
    public class ConfigManager
    {
        private Dictionary<string, object> _configuration = new Dictionary<string, object>();

        public IDictionary<string, object> GetActiveConfiguration()
        {
            return new Dictionary<string, object>(_configuration);
        }

        public void SetActiveConfiguration(IDictionary<string, object> configuration)
        {
            _configuration = new Dictionary<string, object>(configuration);
        }
    }

    public class CustomizationManager
    {
        private static readonly QName Customization = new QName("cmw.customization");

        /// <summary>companyName, companyUrl, companyUrlTitle, isEnabled, and which logos there are.</summary>
        public IDictionary<string, object> GetConfiguration(RequestContext context)
        {
            var configuration = context.Load<Dictionary<string, object>>(Customization) ?? new Dictionary<string, object>();
            configuration["hasLargeLogo"] = context.Model.HasStream(Customization, new QName("largeLogo"));
            configuration["hasSmallLogo"] = context.Model.HasStream(Customization, new QName("smallLogo"));
            configuration["hasIcon"] = context.Model.HasStream(Customization, new QName("icon"));
            return configuration;
        }

        public void SetConfiguration(RequestContext context, IDictionary<string, object> configuration)
        {
            context.Save(Customization, configuration);
        }

        public Stream GetLogo(RequestContext context, string type)
        {
            return context.Model.GetStreamSimple(Customization, new QName(type));
        }

        /// <summary>Takes the logo from the uploaded file.</summary>
        public void SetLogo(RequestContext context, string type, string fileId)
        {
            context.Model.SetStreamFromUpload(Customization, new QName(type), fileId);
        }
    }

    public class RequestorManager
    {
        public RequestorWorkspace GetRequestorWorkspace(RequestContext context, QName id)
        {
            return context.Load<RequestorWorkspace>(id);
        }

        public QName CreateRequestorWorkspace(RequestContext context, RequestorWorkspace workspace)
        {
            workspace.Id = context.NewId("requestor");
            workspace.Uid = workspace.Uid ?? RequestContext.NewUid();
            Save(context, workspace);
            return workspace.Id;
        }

        /// <param name="notify">Not used by the stand-in.</param>
        public void EditRequestorWorkspace(RequestContext context, RequestorWorkspace workspace, bool notify)
        {
            if (!context.Model.HasFact(workspace.Id, Logics.Names.Common.A, Names.Requestor.RequestorWorkspaceClass))
                throw new ObjectNotFoundException(workspace.Id.ToClientString());
            Save(context, workspace);
        }

        private static void Save(RequestContext context, RequestorWorkspace workspace)
        {
            var saved = context.Load<RequestorWorkspace>(workspace.Id)?.Applications ?? new List<RequestorApplication>();
            foreach (var application in workspace.Applications ?? new List<RequestorApplication>())
                application.Id = application.Id ?? saved.FirstOrDefault(x => Equals(x.Container, application.Container))?.Id ?? context.NewId("requestorApplication");
            context.SetInstance(workspace.Id, Names.Requestor.RequestorWorkspaceClass, workspace.Uid, workspace.Title);
            context.Save(workspace.Id, workspace);
        }
    }

    public class UserObjectManager
    {
        /// <summary>The prototype: id, name and its export templates under wordTemplate.</summary>
        public IDictionary<string, object> Get(RequestContext context, string id)
        {
            var prototype = id.ToQName();
            return new Dictionary<string, object>
            {
                { "id", id },
                { "name", context.GetInstanceName(prototype) },
                {
                    "wordTemplate", context.Model.GetFacts(prototype, Names.Prototype.WordTemplate)
                        .Select(x => context.Load<Dictionary<string, object>>(x)).ToList()
                }
            };
        }
    }

    public class PrototypeManager
    {
        /// <summary>Creates a prototype of the template class: name, uid.</summary>
        public QName Create(RequestContext context, QName id, QName template, IDictionary<string, object> config)
        {
            return context.SetInstance(id ?? context.NewId("prototype"), template,
                config.GetValueOrDefault<string>("uid") ?? RequestContext.NewUid(), config.GetValueOrDefault<string>("name"));
        }
    }

    public static class PrototypeHelper
    {
        private static readonly Dictionary<QName, PrototypeKind> Kinds = new Dictionary<QName, PrototypeKind>
        {
            { Tracker.Core.Names.Tracker.TrackerTemplate, PrototypeKind.TrackerPrototype },
            { Names.Library.LibraryTemplate, PrototypeKind.LibraryPrototype },
            { Names.Task.TaskContainerTemplate, PrototypeKind.TaskContainer }
        };

        /// <summary>The kind of an application, from its class.</summary>
        public static PrototypeKind GetKind(RequestContext context, QName container)
        {
            return Kinds.FirstOrDefault(x => context.Model.HasFact(container, Logics.Names.Common.A, x.Key)).Value;
        }

        public static List<QName> GetPropertyIds(this QName prototype, RequestContext context)
        {
            return context.Model.GetFacts(prototype, Names.Prototype.CustomProperty).ToList();
        }
    }

    public class PrototypePropertyManager
    {
        public PropertyConfiguration GetUserPropertyConfiguration(RequestContext context, QName property)
        {
            return context.Load<PropertyConfiguration>(property);
        }

        public void CreatePropertyConfiguration(RequestContext context, PropertyConfiguration configuration, QName prototype)
        {
            configuration.Id = configuration.Id ?? context.NewId("property");
            context.SetInstance(configuration.Id, Names.Property.PropertyTemplate, null, configuration.Name);
            SetPropertyConfiguration(context, configuration, prototype);
        }

        /// <summary>Overwrites the property and makes it one of the prototype's.</summary>
        public void SetPropertyConfiguration(RequestContext context, PropertyConfiguration configuration, QName prototype)
        {
            context.SetInstance(configuration.Id, null, null, configuration.Name);
            context.Save(configuration.Id, configuration);
            if (context.Model.HasFact(prototype, Names.Prototype.CustomProperty, configuration.Id))
                return;
            context.Model.Add(prototype, Names.Prototype.CustomProperty, configuration.Id);
            context.Model.Add(prototype, Names.Prototype.PrototypeProperty, configuration.Id);
        }

        public void RemovePropertiesFromPrototype(RequestContext context, QName prototype, IEnumerable<QName> properties)
        {
            foreach (var property in properties)
            {
                context.Model.Remove(prototype, Names.Prototype.CustomProperty, property);
                context.Model.Remove(prototype, Names.Prototype.PrototypeProperty, property);
            }
        }
    }

    public class FormLayoutManager
    {
        public FormLayout GetFormLayout(RequestContext context, QName prototype)
        {
            var form = context.Load<FormLayout>(prototype, "#form") ?? new FormLayout();
            form.ItemType = PrototypeHelper.GetKind(context, context.Model.GetSubjects(Names.Container.PrototypeId, prototype).FirstOrDefault());
            return form;
        }

        public void EditFormLayout(RequestContext context, QName prototype, FormLayout form)
        {
            context.Save(prototype, form, "#form");
        }
    }

    /// <summary>
    /// Event triggers and their activities; each activity is an instance with its uid.
    /// </summary>
    public class ActivityManager
    {
        private static readonly QName EventTriggerClass = new QName("cmw.eventTrigger.EventTrigger");

        public IEnumerable<EventTrigger> GetEventTriggers(RequestContext context, QName prototype)
        {
            return context.Model.GetSubjects(Names.Activity.EventTriggerSourcePrototype, prototype)
                .Select(x => context.Load<EventTrigger>(x)).ToList();
        }

        public QName CreateEventTrigger(RequestContext context, EventTrigger trigger)
        {
            trigger.Id = Place(context, trigger.Id, "trigger");
            context.SetInstance(trigger.Id, EventTriggerClass, trigger.Uid ?? RequestContext.NewUid(), trigger.Name);
            context.Model.Add(trigger.Id, Names.Activity.EventTriggerSourcePrototype, trigger.SourcePrototype);
            foreach (var activity in Flatten(trigger.Activities))
            {
                activity.Id = Place(context, activity.Id, "activity");
                context.SetInstance(activity.Id, null, activity.Uid, activity.Name);
            }
            context.Save(trigger.Id, trigger);
            return trigger.Id;
        }

        public void RemoveEventTrigger(RequestContext context, QName id)
        {
            foreach (var activity in Flatten(context.Load<EventTrigger>(id)?.Activities))
                context.Model.Delete(activity.Id);
            context.Model.Delete(id);
        }

        private static QName Place(RequestContext context, QName id, string prefix)
        {
            return id == null || context.Model.Exists(id) ? context.NewId(prefix) : id;
        }

        private static IEnumerable<BaseActivity> Flatten(IEnumerable<BaseActivity> activities)
        {
            foreach (var activity in activities ?? Enumerable.Empty<BaseActivity>())
            {
                yield return activity;
                IEnumerable<BaseActivity> nested = activity switch
                {
                    ReferenceObjectActivity reference => reference.Activities,
                    EmailActivity email => email.AttachmentActivities,
                    ServiceCallActivity call => call.AttachmentActivities,
                    UploadAttachmentActivity upload => upload.Sources,
                    _ => null
                };
                foreach (var inner in Flatten(nested))
                    yield return inner;
            }
        }
    }

    public class DataSetManager
    {
        /// <summary>The lists of a container: id, name.</summary>
        public IEnumerable<IDictionary<string, object>> List(RequestContext context, string containerId)
        {
            return context.Model.GetSubjects(Names.Dataset.Container, containerId.ToQName())
                .Select(x => (IDictionary<string, object>)new Dictionary<string, object> { { "id", x.LocalName }, { "name", context.GetInstanceName(x) } })
                .ToList();
        }
    }

    public class DatasetConfigurationManager
    {
        public Dataset GetConfiguration(RequestContext context, QName id)
        {
            return context.Load<Dataset>(id);
        }

        public void CreateConfiguration(RequestContext context, Dataset dataset)
        {
            dataset.Id = context.NewId("dataset");
            EditConfiguration(context, dataset);
        }

        public void EditConfiguration(RequestContext context, Dataset dataset)
        {
            context.SetInstance(dataset.Id, null, dataset.Uid, dataset.Name);
            context.Model.Set(dataset.Id, Names.Dataset.Container, dataset.Container);
            context.Save(dataset.Id, dataset);
        }

        /// <summary>
        /// Deletes the rows of the container's lists. The stand-in keeps no rows, so there are none to delete.
        /// </summary>
        public void DeleteAll(RequestContext context, QName container)
        {
        }

        /// <summary>
        /// Adds to the container a list made from the platform's built-in list template.
        /// The stand-in has no built-in list templates, so there is none to clone.
        /// </summary>
        public void Clone(RequestContext source, RequestContext target, QName template, QName id,
            QName sourceContainer, QName targetContainer, QName targetPrototype)
        {
        }
    }

    public class ExportTemplateManager
    {
        /// <summary>
        /// Sets the prototype's export templates (wordTemplate); each takes its file (fid) from the uploaded files.
        /// </summary>
        public void EditTemplate(RequestContext context, IDictionary<string, object> data, QName prototype, bool replace)
        {
            var previous = context.Model.GetFacts(prototype, Names.Prototype.WordTemplate).ToList();
            foreach (var template in data.GetObjects("wordTemplate"))
            {
                var id = template.GetValueOrDefault<string>("id").ToQName()
                         ?? context.InstanceEditor.CreateSystem(context, null, Names.Prototype.TemplateFile, template);
                template["id"] = id.LocalName;
                var fid = template.GetValueOrDefault<string>("fid");
                context.Model.Set(id, Names.Prototype.TemplateFileId, fid == null ? null : Literals.CreateLiteral(fid));
                context.Model.SetStreamFromUpload(id, Names.Prototype.TemplateFileStreamId, fid);
                context.Save(id, template);
                if (!previous.Remove(id))
                    context.Model.Add(prototype, Names.Prototype.WordTemplate, id);
            }
            if (!replace)
                return;
            foreach (var id in previous)
            {
                context.Model.Remove(prototype, Names.Prototype.WordTemplate, id);
                context.Model.Delete(id);
            }
        }
    }

    public class UserDataManager
    {
        public IDictionary<string, object> GetCurrentUserInfo(RequestContext context)
        {
            return new Dictionary<string, object> { { "version", typeof(Application).Assembly.GetName().Version.ToString() } };
        }
    }
}
