// Stand-in for the Calbetro platform (not its code): the tracker application and its managers, in memory.
using System.Collections.Generic;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform.Core;
using Calbetro.Tracker.Core.Workflow;
using Calbetro.Tracker.DomainModel;
using Newtonsoft.Json;
using PlatformNames = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Core
{
    public class Application
    {
        public static Application Instance { get; } = new Application();

        public WorkflowManager WorkflowManager { get; } = new WorkflowManager();
        public WorkflowStateManager WorkflowStateManager { get; } = new WorkflowStateManager();
        public TrackerObjectManager TrackerObjectManager { get; } = new TrackerObjectManager();
        public TrackerManager TrackerManager { get; } = new TrackerManager();
        public WebServiceCallManager WebServiceCallManager { get; } = new WebServiceCallManager();
    }

    public class TrackerObjectManager
    {
        /// <summary>Creates a tracker's prototype: name, uid.</summary>
        public string CreatePrototype(RequestContext context, string id, IDictionary<string, object> config)
        {
            return Platform.Core.Application.Instance.PrototypeManager
                .Create(context, id.ToQName(), PlatformNames.UserObject.UserObjectTemplate, config).LocalName;
        }
    }

    public class TrackerManager
    {
        public string CreateTracker(RequestContext context, string id, IDictionary<string, object> config)
        {
            return ContainerEditor.Create(context, Names.Tracker.TrackerTemplate, "tracker", id, config);
        }

        public void EditTracker(RequestContext context, string id, IDictionary<string, object> settings)
        {
            ContainerEditor.Edit(context, id.ToQName(), settings);
        }
    }

    public class WebServiceCallManager
    {
        private static readonly QName EndpointClass = new QName("cmw.webService.Endpoint");

        public IEnumerable<WebServiceEndpointConfiguration> ListEndpoints(RequestContext context)
        {
            return context.Model.GetSubjects(Logics.Names.Common.A, EndpointClass).Select(x => GetEndpointConfiguration(context, x)).ToList();
        }

        public WebServiceEndpointConfiguration GetEndpointConfiguration(RequestContext context, QName id)
        {
            return context.Load<WebServiceEndpointConfiguration>(id);
        }

        /// <summary>Sets the endpoint that has the configuration's uid, or a new one.</summary>
        public void SetEndpointConfiguration(RequestContext context, WebServiceEndpointConfiguration endpoint)
        {
            endpoint.Uid = endpoint.Uid ?? RequestContext.NewUid();
            endpoint.Id = context.GetSubjectsByUidRaw(endpoint.Uid).FirstOrDefault(x => context.Model.HasFact(x, Logics.Names.Common.A, EndpointClass))
                          ?? context.NewId("endpoint");
            context.SetInstance(endpoint.Id, EndpointClass, endpoint.Uid, endpoint.Name);
            context.Save(endpoint.Id, endpoint);
        }
    }
}

namespace Calbetro.Tracker.Core.Workflow
{
    /// <summary>
    /// The workflow of a prototype. Its events and transitions are instances (uid, name) listed under the workflow;
    /// the time-based transition of an event and the names of states are facts.
    /// </summary>
    public class WorkflowManager
    {
        public WorkflowConfiguration GetInstanceWorkflowConfiguration(RequestContext context, QName prototype)
        {
            var workflow = context.Load<WorkflowConfiguration>(context.Model.GetFact(prototype, PlatformNames.Prototype.Workflow));
            foreach (var workflowEvent in workflow?.Events ?? new List<WorkflowEventConfiguration>())
            {
                if (workflowEvent.TimebasedTransition != null)
                    workflowEvent.TimebasedTransition.Transition = context.Model.GetFact(workflowEvent.Id, Names.Workflow.EventAutoTransition);
                if (workflowEvent.State != null)
                    workflowEvent.State.Name = context.Model.GetFact<string>(workflowEvent.State.Id, Names.Workflow.StateName);
            }
            return workflow;
        }

        /// <summary>
        /// Saves the workflow: events, gateways and transitions that the saved one has (by uid) keep their ids,
        /// the others get new ones. The configuration passed in is not changed.
        /// </summary>
        public void Edit(RequestContext context, QName prototype, WorkflowConfiguration configuration)
        {
            var workflow = JsonConvert.DeserializeObject<WorkflowConfiguration>(JsonConvert.SerializeObject(configuration));
            var workflowId = context.Model.GetFact(prototype, PlatformNames.Prototype.Workflow);
            if (workflowId == null)
                context.Model.Add(prototype, PlatformNames.Prototype.Workflow, workflowId = context.NewId("workflow"));
            var saved = context.Load<WorkflowConfiguration>(workflowId) ?? new WorkflowConfiguration();
            context.SetInstance(workflowId, null, workflow.Uid, null);
            workflow.Id = workflowId;

            var nodes = new Dictionary<QName, QName>();
            foreach (var workflowEvent in workflow.Events)
            {
                workflowEvent.Id = Place(context, saved.Events?.FirstOrDefault(x => x.Uid == workflowEvent.Uid)?.Id, nodes, workflowEvent.Id, workflowEvent.Uid, workflowEvent.Name, "event");
                SaveState(context, workflowEvent.State);
                context.Model.Set(workflowEvent.Id, Names.Workflow.EventAutoTransition, workflowEvent.TimebasedTransition?.Transition);
            }
            foreach (var gateway in workflow.Gateways ?? new List<WorkflowParallelGateway>())
            {
                gateway.Id = Place(context, saved.Gateways?.FirstOrDefault(x => x.Uid == gateway.Uid)?.Id, nodes, gateway.Id, gateway.Uid, gateway.Name, "gateway");
                SaveState(context, gateway.State);
            }
            var transitions = new Dictionary<QName, QName>();
            foreach (var transition in workflow.Transitions)
            {
                transition.Id = Place(context, saved.Transitions?.FirstOrDefault(x => x.Uid == transition.Uid)?.Id, transitions, transition.Id, transition.Uid, transition.Name, "transition");
                transition.Source = transition.Source != null && nodes.TryGetValue(transition.Source, out var source) ? source : transition.Source;
                transition.Target = transition.Target != null && nodes.TryGetValue(transition.Target, out var target) ? target : transition.Target;
            }
            var attachments = workflow.Events.SelectMany(x => x.CustomNotifications ?? new List<CustomNotification>())
                .Concat(workflow.Transitions.SelectMany(x => x.CustomNotifications ?? new List<CustomNotification>()))
                .SelectMany(x => x.Attachments ?? new List<Platform.DomainModel.Attachment>());
            foreach (var attachment in attachments)
            {
                attachment.Id = attachment.Id ?? context.NewId("attachment");
                context.Model.SetStreamFromUpload(attachment.Id, Names.Workflow.LetterAttachmentStreamId, attachment.FileUid);
            }

            context.Model.Set(workflowId, Names.Workflow.Events, workflow.Events.Select(x => x.Id).ToListValue());
            context.Model.Set(workflowId, Names.Workflow.Transitions, workflow.Transitions.Select(x => x.Id).ToListValue());
            context.Save(workflowId, workflow);
            if (context.TransferContext == null)
                return;
            foreach (var node in nodes)
                context.TransferContext.WorkflowEventsIdsMap[node.Key] = node.Value;
            foreach (var transition in transitions)
                context.TransferContext.WorkflowTransitionsIdsMap[transition.Key] = transition.Value;
        }

        private static QName Place(RequestContext context, QName saved, Dictionary<QName, QName> map, QName id, string uid, string name, string prefix)
        {
            var placed = context.SetInstance(saved ?? context.NewId(prefix), null, uid, name);
            if (id != null)
                map[id] = placed;
            return placed;
        }

        /// <summary>A state keeps its id; its name is a fact.</summary>
        private static void SaveState(RequestContext context, WorkflowState state)
        {
            if (state == null)
                return;
            state.Id = state.Id ?? context.NewId("state");
            context.SetInstance(state.Id, null, state.Uid, null);
            context.Model.Set(state.Id, Names.Workflow.StateName, Literals.CreateLiteral(state.Name ?? string.Empty));
        }
    }

    public class WorkflowStateManager
    {
        public void EditState(RequestContext context, string id, IDictionary<string, object> data)
        {
            context.Model.Set(id.ToQName(), Names.Workflow.StateName, Literals.CreateLiteral(data.GetValueOrDefault<string>("name")));
        }
    }
}
