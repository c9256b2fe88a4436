// Stand-in for the Calbetro platform (not its code): the platform's domain classes.
using System.Collections.Generic;
using Calbetro.Logics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calbetro.Platform.DomainModel
{
    /// <summary>
    /// The kind of an application's prototype; each kind has two names.
    /// </summary>
    public enum PrototypeKind
    {
        Undefined,
        TrackerPrototype,
        LibraryPrototype,
        TaskContainer,
        Tracker = TrackerPrototype,
        Registers = LibraryPrototype,
        Tasks = TaskContainer
    }

    public enum AuthenticationMode { None, Basic, Hmac, OAuth1, OAuth2 }

    public enum DataType { Undefined, String, Integer, Decimal, Boolean, DateTime, Duration, Account, Attachment, Comments, Enum, Instance }

    public enum AccessType { Editable, Readonly, Hidden }

    public enum HttpMethod { GET, POST, PUT, DELETE, Get = GET }

    public enum ParseMethod { AsIs, Header, Json, Xml }

    public enum EventTriggerType
    {
        Undefined, OnCreate, OnChange, OnDelete, OnAfterDelete, OnPropertyChange, OnStepEnter, OnStepLeave, OnStepTransition,
        OnTaskCreate, OnTaskEdit, OnTaskComplete, OnTaskDelete, OnCommentAdd, OnCommentEdit, OnSchedule, OnEmailMessage
    }

    public enum ActivityType
    {
        Undefined, ObjectPropertyActivity, ReferenceObjectActivity, SourceAttachmentActivity, StepActivity,
        UploadAttachmentActivity, RestrictionActivity, EmailActivity, CommentActivity, ServiceCallActivity
    }

    public enum ActionType { Undefined, Add, Change, Clear, Remove, Replace, Create, CreateAdd, CreateReplace }

    public enum SourceAttachType { Undefined, ItemAttachment, ItemByTemplate, UploadedAttachment }

    public class Attachment
    {
        public QName Id { get; set; }
        public string FileUid { get; set; }
        public string FileName { get; set; }
        public string StreamId { get; set; }
        public string HttpUri { get; set; }
    }

    public class PropertyConfiguration
    {
        public QName Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<QName> PropertyAttributes { get; set; }
        public List<Dictionary<string, object>> Variants { get; set; }
        public List<QName> PropertyPrototypes { get; set; }
        public string Expression { get; set; }
        public string Type { get; set; }
        public string DataFormat { get; set; }
        public QName InstanceType { get; set; }
        public string TipForSourceCreation { get; set; }
        public string TipForTargetCreation { get; set; }
    }

    public class FormLayout
    {
        public PrototypeKind ItemType { get; set; }

        /// <summary>The layout itself, kept as the platform's client sent it.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Layout { get; set; }
    }

    public class Dataset
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public QName Container { get; set; }
        public QName IdentifierColumn { get; set; }
        public List<QName> SharedWith { get; set; }
        public List<QName> SourceContainers { get; set; }
        public List<QName> SourcePrototypes { get; set; }
        public List<ColumnSettings> Columns { get; set; }
        public List<FilterSettings> Filters { get; set; }
        public List<GroupingSettings> Grouping { get; set; }
        public List<SortingSettings> Sorting { get; set; }
        public string Expression { get; set; }
        public QName Query { get; set; }
        public bool IsPublic { get; set; }
        public bool IsSystem { get; set; }
    }

    public class ColumnSettings
    {
        public QName DatasourceId { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsMultiValue { get; set; }
        public bool CanSort { get; set; }
        public bool CanGroup { get; set; }
        public ColumnLayout Layout { get; set; }
    }

    public class ColumnLayout
    {
        public bool Hidden { get; set; }
    }

    public class FilterSettings
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }

    public class GroupingSettings
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }

    public class SortingSettings
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }

    public class RequestorWorkspace
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<RequestorApplication> Applications { get; set; }
    }

    public class RequestorApplication
    {
        public QName Id { get; set; }
        public QName Container { get; set; }
    }

    public class InstanceData
    {
        public QName Id { get; set; }
        public string Name { get; set; }
    }

    public class WebServiceCallRequest
    {
        public WebServiceCallRequest(HttpMethod method)
        {
            Method = method;
        }

        public HttpMethod Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Query { get; set; }
        public string Body { get; set; }
    }

    public class WebServiceCallResponse
    {
        public int ExpectedStatusCode { get; set; }
        public QName TransitionOnFail { get; set; }
        public List<ParseRule> ParseRules { get; set; }
    }

    public class ParseRule
    {
        public ParseMethod Method { get; set; }
        public QName Field { get; set; }
        public string Path { get; set; }
    }

    public class EventTrigger
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public decimal Order { get; set; }
        public EventTriggerType EventTriggerType { get; set; }
        public QName SourcePrototype { get; set; }
        public QName Origin { get; set; }

        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<BaseActivity> Activities { get; set; }

        public EventTriggerEmailSettings EmailSettings { get; set; }
    }

    public class EventTriggerEmailSettings
    {
        public QName ServerEndpoint { get; set; }
        public QName ImpersonateAs { get; set; }
    }

    public class BaseActivity
    {
        public QName Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public ActivityType ActivityType { get; set; }
        public decimal Order { get; set; }
        public bool? IsAsync { get; set; }
        public bool? IsSafe { get; set; }
        public QName SourcePrototype { get; set; }
        public QName TargetPrototype { get; set; }
        public string ConditionExpression { get; set; }
    }

    public class ObjectPropertyActivity : BaseActivity
    {
        public QName TargetProperty { get; set; }
        public ActionType ActionType { get; set; }
        public string ValueExpression { get; set; }
    }

    public class ReferenceObjectActivity : BaseActivity
    {
        public string ReferenceExpression { get; set; }
        public QName TargetProperty { get; set; }
        public QName TargetContainer { get; set; }
        public ActionType ActionType { get; set; }

        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<BaseActivity> Activities { get; set; }
    }

    public class RestrictionActivity : BaseActivity
    {
        public string RestrictionDescription { get; set; }
        public string RestrictionFailText { get; set; }
        public string RestrictionExpression { get; set; }
        public QName RestrictionRule { get; set; }
    }

    public class CommentActivity : BaseActivity
    {
        public string ValueExpression { get; set; }
    }

    public class TransitionActivity : BaseActivity
    {
        public QName Transition { get; set; }
    }

    public class SourceAttachmentActivity : BaseActivity
    {
        public SourceAttachType AttachType { get; set; }
        public string ReferenceExpression { get; set; }
        public string FilterExpression { get; set; }
        public List<QName> ExportTemplates { get; set; }
        public List<Attachment> Attachments { get; set; }
        public QName TargetProperty { get; set; }
        public QName TargetContainer { get; set; }
    }

    public class UploadAttachmentActivity : BaseActivity
    {
        public List<SourceAttachmentActivity> Sources { get; set; }
    }

    public class EmailActivity : BaseActivity
    {
        public List<QName> Receivers { get; set; }
        public List<string> ReceiversEmails { get; set; }
        public string SenderName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool ConfirmBeforeSend { get; set; }
        public List<SourceAttachmentActivity> AttachmentActivities { get; set; }
    }

    public class ServiceCallActivity : BaseActivity
    {
        public QName Endpoint { get; set; }
        public WebServiceCallRequest Request { get; set; }
        public WebServiceCallResponse Response { get; set; }
        public List<SourceAttachmentActivity> AttachmentActivities { get; set; }
    }
}
