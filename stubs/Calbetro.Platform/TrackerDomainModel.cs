// Stand-in for the Calbetro platform (not its code): the tracker's domain classes.
using System.Collections.Generic;
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;

namespace Calbetro.Tracker.DomainModel
{
    public enum WorkflowEventType { Undefined, Start, Intermediate, Stop }

    public enum WorkflowParallelGatewayType { Undefined, Fork, Join }

    public enum TriggerAction { Undefined, Add, Replace, Remove, Clear }

    public class WorkflowConfiguration
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public List<WorkflowEventConfiguration> Events { get; set; }
        public List<WorkflowParallelGateway> Gateways { get; set; }
        public List<WorkflowTransitionConfiguration> Transitions { get; set; }
    }

    public class WorkflowEventConfiguration
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public WorkflowState State { get; set; }
        public WorkflowEventType Type { get; set; }
        public string Layout { get; set; }
        public TaskRule TaskRule { get; set; }
        public List<Trigger> AutoFillFields { get; set; }
        public TransitionRule TimebasedTransition { get; set; }
        public List<TransitionRule> ConditionalTransitions { get; set; }
        public List<CustomNotification> CustomNotifications { get; set; }
        public List<PropertyAccess> DataAccess { get; set; }
        public List<ValidationRule> Validators { get; set; }
        public List<WebServiceCall> WebServiceCalls { get; set; }
    }

    public class WorkflowParallelGateway
    {
        public QName Id { get; set; }
        public QName Peer { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public WorkflowState State { get; set; }
        public WorkflowParallelGatewayType Type { get; set; }
        public string Layout { get; set; }
    }

    public class WorkflowTransitionConfiguration
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public QName Source { get; set; }
        public QName Target { get; set; }
        public string SourceUid { get; set; }
        public string TargetUid { get; set; }
        public List<Trigger> AutoFillFields { get; set; }
        public List<CustomNotification> CustomNotifications { get; set; }
        public List<ValidationRule> Validators { get; set; }
        public List<QName> Actors { get; set; }
        public List<WebServiceCall> WebServiceCalls { get; set; }
    }

    public class WorkflowState
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
    }

    public class Trigger
    {
        public QName Id { get; set; }
        public TriggerAction Action { get; set; }
        public QName Field { get; set; }
        public QName Event { get; set; }
        public DataType DataType { get; set; }
        public string Expression { get; set; }
    }

    public class TransitionRule
    {
        public QName Id { get; set; }
        public QName Transition { get; set; }
        public string Expression { get; set; }
        public int Order { get; set; }
    }

    public class CustomNotification
    {
        public QName Id { get; set; }
        public string SendCondition { get; set; }
        public List<QName> Receivers { get; set; }
        public List<string> ReceiversEmails { get; set; }
        public string SenderName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool ConfirmBeforeSend { get; set; }
        public bool AddAttachmentFromItem { get; set; }
        public List<QName> ItemExportTemplates { get; set; }
        public List<Attachment> Attachments { get; set; }
    }

    public class PropertyAccess
    {
        public string Id { get; set; }
        public AccessType Access { get; set; }
    }

    public class TaskRule
    {
        public QName Id { get; set; }
        public List<Trigger> AutoFillFields { get; set; }
        public List<QName> PossibleAssignees { get; set; }
        public bool EnableTaskAssignmentRules { get; set; }
        public List<TaskRule> Subtasks { get; set; }
    }

    public class ValidationRule
    {
        public QName Id { get; set; }
        public string Description { get; set; }
        public string Expression { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class WebServiceCall
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public QName Endpoint { get; set; }
        public string Name { get; set; }
        public string Condition { get; set; }
        public WebServiceCallRequest Request { get; set; }
        public WebServiceCallResponse Response { get; set; }
    }

    public class WebServiceEndpointConfiguration
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int RequestTimeout { get; set; }
        public int RepeatCount { get; set; }
        public int RepeatTimeout { get; set; }
        public AuthenticationMode AuthenticationMode { get; set; }
        public List<string> HeadersInvolvedInHashComputing { get; set; }
        public string AuthenticationHeaderName { get; set; }
        public string HMacAuthorizationScheme { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }
}
