/*
 * Translates between internal domain enums and the enums used in transfer files. Each EnumMap
 * holds one pair of enums as two dictionaries, which AddMap fills in the TransferEnumConverters
 * constructor; Resolve then looks a value up in either direction, choosing the direction by the
 * type of its argument. Each converter instance builds its own tables, and callers use the public
 * map fields directly. A value that was never registered resolves to the target enum's default,
 * its zero value, rather than throwing.
 */
using System;
using System.Collections.Generic;
using Calbetro.Platform.DomainModel;
using Calbetro.Tracker.DomainModel;

namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Groups twelve bidirectional maps, one per enum pair; the constructor fully populates all of
    /// them, so a new instance is ready to use at once.
    /// </summary>
    public class TransferEnumConverters
    {
        /// <summary>
        /// Public fields assigned in the constructor below; callers call Resolve on them directly.
        /// </summary>
        public EnumMap<AuthenticationMode, AuthenticationModeTransfer> AuthenticationModeMap;
        public EnumMap<EventTriggerType, TransferEventTriggerType> EventTriggerTypeMap;
        public EnumMap<ActivityType, TransferActivityType> ActivityTypeMap;
        public EnumMap<ActionType, TransferActionType> ActionTypeMap;
        public EnumMap<SourceAttachType, TransferSourceAttachType> SourceAttachTypeMap;
        public EnumMap<WorkflowEventType, TransferWorkflowEventType> WorkflowEventTypeMap;
        public EnumMap<WorkflowParallelGatewayType, TransferWorkflowParallelGatewayType> WorkflowParallelGatewayTypeMap;
        public EnumMap<TriggerAction, TransferTriggerAction> TriggerActionMap;
        public EnumMap<DataType, TransferPropertyDataType> PropertyDataTypeMap;
        public EnumMap<AccessType, TransferAccessType> AccessTypeMap;
        public EnumMap<Platform.DomainModel.HttpMethod, TransferHttpMethod> HttpMethodMap;
        public EnumMap<Calbetro.Platform.DomainModel.ParseMethod, TransferParseMethod> ParseMethodMap;

        /// <summary>
        /// Creates every map first, then registers pairs. Order within a map does not matter, but
        /// each internal value and each transfer value may appear only once per map, because AddMap
        /// rejects duplicates on either side.
        /// </summary>
        public TransferEnumConverters()
        {
            AuthenticationModeMap = new EnumMap<AuthenticationMode, AuthenticationModeTransfer>();
            EventTriggerTypeMap = new EnumMap<EventTriggerType, TransferEventTriggerType>();
            ActivityTypeMap = new EnumMap<ActivityType, TransferActivityType>();
            ActionTypeMap = new EnumMap<ActionType, TransferActionType>();
            SourceAttachTypeMap = new EnumMap<SourceAttachType, TransferSourceAttachType>();
            WorkflowEventTypeMap = new EnumMap<WorkflowEventType, TransferWorkflowEventType>();
            WorkflowParallelGatewayTypeMap = new EnumMap<WorkflowParallelGatewayType, TransferWorkflowParallelGatewayType>();
            TriggerActionMap = new EnumMap<TriggerAction, TransferTriggerAction>();
            PropertyDataTypeMap = new EnumMap<DataType, TransferPropertyDataType>();
            AccessTypeMap = new EnumMap<AccessType, TransferAccessType>();
            HttpMethodMap = new EnumMap<Platform.DomainModel.HttpMethod, TransferHttpMethod>();
            ParseMethodMap = new EnumMap<Platform.DomainModel.ParseMethod, TransferParseMethod>();

            // Names match one to one here, so a value keeps its name in both directions.
            AuthenticationModeMap.AddMap(AuthenticationMode.Basic, AuthenticationModeTransfer.Basic);
            AuthenticationModeMap.AddMap(AuthenticationMode.Hmac, AuthenticationModeTransfer.Hmac);
            AuthenticationModeMap.AddMap(AuthenticationMode.None, AuthenticationModeTransfer.None);
            AuthenticationModeMap.AddMap(AuthenticationMode.OAuth1, AuthenticationModeTransfer.OAuth1);
            AuthenticationModeMap.AddMap(AuthenticationMode.OAuth2, AuthenticationModeTransfer.OAuth2);

            EventTriggerTypeMap.AddMap(EventTriggerType.OnChange, TransferEventTriggerType.OnChange);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnCreate, TransferEventTriggerType.OnCreate);
            // Internal OnDelete is written as OnBeforeDelete, while OnAfterDelete keeps its name;
            // resolving TransferEventTriggerType.OnBeforeDelete yields EventTriggerType.OnDelete.
            EventTriggerTypeMap.AddMap(EventTriggerType.OnDelete, TransferEventTriggerType.OnBeforeDelete);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnAfterDelete, TransferEventTriggerType.OnAfterDelete);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnPropertyChange, TransferEventTriggerType.OnPropertyChange);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnStepEnter, TransferEventTriggerType.OnStepEnter);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnStepLeave, TransferEventTriggerType.OnStepLeave);
            // OnStepTransition is written as OnTransition in transfer form and read back the same
            // way.
            EventTriggerTypeMap.AddMap(EventTriggerType.OnStepTransition, TransferEventTriggerType.OnTransition);
            // Undefined is registered explicitly, so it round-trips as itself by lookup rather
            // than through the default fallback.
            EventTriggerTypeMap.AddMap(EventTriggerType.Undefined, TransferEventTriggerType.Undefined);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnTaskEdit, TransferEventTriggerType.OnTaskEdit);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnTaskCreate, TransferEventTriggerType.OnTaskCreate);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnTaskComplete, TransferEventTriggerType.OnTaskComplete);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnTaskDelete, TransferEventTriggerType.OnTaskDelete);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnCommentAdd, TransferEventTriggerType.OnCommentAdd);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnCommentEdit, TransferEventTriggerType.OnCommentEdit);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnSchedule, TransferEventTriggerType.OnSchedule);
            EventTriggerTypeMap.AddMap(EventTriggerType.OnEmailMessage, TransferEventTriggerType.OnEmailMessage);

            // Activity types keep their names except for one renamed pair below.
            ActivityTypeMap.AddMap(ActivityType.ObjectPropertyActivity, TransferActivityType.ObjectPropertyActivity);
            ActivityTypeMap.AddMap(ActivityType.ReferenceObjectActivity, TransferActivityType.ReferenceObjectActivity);
            ActivityTypeMap.AddMap(ActivityType.SourceAttachmentActivity, TransferActivityType.SourceAttachmentActivity);
            // StepActivity travels as TransitionActivity; resolving TransitionActivity returns
            // StepActivity.
            ActivityTypeMap.AddMap(ActivityType.StepActivity, TransferActivityType.TransitionActivity);
            ActivityTypeMap.AddMap(ActivityType.UploadAttachmentActivity, TransferActivityType.UploadAttachmentActivity);
            ActivityTypeMap.AddMap(ActivityType.Undefined, TransferActivityType.Undefined);
            ActivityTypeMap.AddMap(ActivityType.RestrictionActivity, TransferActivityType.RestrictionActivity);
            ActivityTypeMap.AddMap(ActivityType.EmailActivity, TransferActivityType.EmailActivity);
            ActivityTypeMap.AddMap(ActivityType.CommentActivity, TransferActivityType.CommentActivity);
            ActivityTypeMap.AddMap(ActivityType.ServiceCallActivity, TransferActivityType.ServiceCallActivity);

            // Action types map by identical names, including the combined Create variants.
            ActionTypeMap.AddMap(ActionType.Add, TransferActionType.Add);
            ActionTypeMap.AddMap(ActionType.Change, TransferActionType.Change);
            ActionTypeMap.AddMap(ActionType.Clear, TransferActionType.Clear);
            ActionTypeMap.AddMap(ActionType.Remove, TransferActionType.Remove);
            ActionTypeMap.AddMap(ActionType.Replace, TransferActionType.Replace);
            ActionTypeMap.AddMap(ActionType.Undefined, TransferActionType.Undefined);
            ActionTypeMap.AddMap(ActionType.Create, TransferActionType.Create);
            ActionTypeMap.AddMap(ActionType.CreateAdd, TransferActionType.CreateAdd);
            ActionTypeMap.AddMap(ActionType.CreateReplace, TransferActionType.CreateReplace);

            // Attach types and workflow enums below also map by identical names, each with an
            // Undefined entry.
            SourceAttachTypeMap.AddMap(SourceAttachType.ItemAttachment, TransferSourceAttachType.ItemAttachment);
            SourceAttachTypeMap.AddMap(SourceAttachType.ItemByTemplate, TransferSourceAttachType.ItemByTemplate);
            SourceAttachTypeMap.AddMap(SourceAttachType.Undefined, TransferSourceAttachType.Undefined);
            SourceAttachTypeMap.AddMap(SourceAttachType.UploadedAttachment, TransferSourceAttachType.UploadedAttachment);

            WorkflowEventTypeMap.AddMap(WorkflowEventType.Intermediate, TransferWorkflowEventType.Intermediate);
            WorkflowEventTypeMap.AddMap(WorkflowEventType.Start, TransferWorkflowEventType.Start);
            WorkflowEventTypeMap.AddMap(WorkflowEventType.Stop, TransferWorkflowEventType.Stop);
            WorkflowEventTypeMap.AddMap(WorkflowEventType.Undefined, TransferWorkflowEventType.Undefined);

            WorkflowParallelGatewayTypeMap.AddMap(WorkflowParallelGatewayType.Fork, TransferWorkflowParallelGatewayType.Fork);
            WorkflowParallelGatewayTypeMap.AddMap(WorkflowParallelGatewayType.Join, TransferWorkflowParallelGatewayType.Join);
            WorkflowParallelGatewayTypeMap.AddMap(WorkflowParallelGatewayType.Undefined, TransferWorkflowParallelGatewayType.Undefined);

            // Trigger actions map by name; each of the five is listed once on both sides.
            TriggerActionMap.AddMap(TriggerAction.Add, TransferTriggerAction.Add);
            TriggerActionMap.AddMap(TriggerAction.Clear, TransferTriggerAction.Clear);
            TriggerActionMap.AddMap(TriggerAction.Remove, TransferTriggerAction.Remove);
            TriggerActionMap.AddMap(TriggerAction.Replace, TransferTriggerAction.Replace);
            TriggerActionMap.AddMap(TriggerAction.Undefined, TransferTriggerAction.Undefined);

            // Every property data type, including Undefined, maps to the transfer type of the same
            // name.
            PropertyDataTypeMap.AddMap(DataType.Account, TransferPropertyDataType.Account);
            PropertyDataTypeMap.AddMap(DataType.Attachment, TransferPropertyDataType.Attachment);
            PropertyDataTypeMap.AddMap(DataType.Boolean, TransferPropertyDataType.Boolean);
            PropertyDataTypeMap.AddMap(DataType.Comments, TransferPropertyDataType.Comments);
            PropertyDataTypeMap.AddMap(DataType.DateTime, TransferPropertyDataType.DateTime);
            PropertyDataTypeMap.AddMap(DataType.Decimal, TransferPropertyDataType.Decimal);
            PropertyDataTypeMap.AddMap(DataType.Duration, TransferPropertyDataType.Duration);
            PropertyDataTypeMap.AddMap(DataType.Enum, TransferPropertyDataType.Enum);
            PropertyDataTypeMap.AddMap(DataType.Instance, TransferPropertyDataType.Instance);
            PropertyDataTypeMap.AddMap(DataType.Integer, TransferPropertyDataType.Integer);
            PropertyDataTypeMap.AddMap(DataType.String, TransferPropertyDataType.String);
            PropertyDataTypeMap.AddMap(DataType.Undefined, TransferPropertyDataType.Undefined);

            // Only three access values are registered and there is no Undefined pair, so any value
            // not listed resolves to the zero member of the other enum.
            AccessTypeMap.AddMap(AccessType.Editable, TransferAccessType.Editable);
            AccessTypeMap.AddMap(AccessType.Hidden, TransferAccessType.Hidden);
            AccessTypeMap.AddMap(AccessType.Readonly, TransferAccessType.Readonly);

            // HTTP methods map by name; a method outside these four resolves to the target enum's
            // default.
            HttpMethodMap.AddMap(Platform.DomainModel.HttpMethod.DELETE, TransferHttpMethod.DELETE);
            HttpMethodMap.AddMap(Platform.DomainModel.HttpMethod.GET, TransferHttpMethod.GET);
            HttpMethodMap.AddMap(Platform.DomainModel.HttpMethod.POST, TransferHttpMethod.POST);
            HttpMethodMap.AddMap(Platform.DomainModel.HttpMethod.PUT, TransferHttpMethod.PUT);

            ParseMethodMap.AddMap(Platform.DomainModel.ParseMethod.AsIs, TransferParseMethod.AsIs);
            ParseMethodMap.AddMap(Platform.DomainModel.ParseMethod.Header, TransferParseMethod.Header);
            // Json and Xml are renamed to JsonPath and XPath in transfer form; AsIs and Header
            // keep their names.
            ParseMethodMap.AddMap(Platform.DomainModel.ParseMethod.Json, TransferParseMethod.JsonPath);
            ParseMethodMap.AddMap(Platform.DomainModel.ParseMethod.Xml, TransferParseMethod.XPath);
        }
    }

    /// <summary>
    /// Bidirectional lookup between two enum types; the struct and IConvertible constraints admit
    /// enums. Because Resolve is overloaded on T and on T1, the two type arguments must differ, or
    /// a call cannot pick an overload.
    /// </summary>
    public class EnumMap<T,T1>
    where T : struct, IConvertible
    where T1 : struct, IConvertible
    {
        /// <summary>
        /// Forward table, from internal value to transfer value.
        /// </summary>
        private readonly Dictionary<T, T1> _map = new Dictionary<T, T1>();
        /// <summary>
        /// Reverse table, kept in step with _map, so that both directions are single dictionary
        /// lookups; together they require the pairs to form a one-to-one mapping.
        /// </summary>
        private readonly Dictionary<T1, T> _reverseMap = new Dictionary<T1, T>();

        /// <summary>
        /// Registers a pair in both directions.
        /// </summary>
        public void AddMap(T obj1, T1 obj2)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so registering one
            // internal value twice fails here.
            _map.Add(obj1, obj2);
            // Mapping two internal values to one transfer value throws here; the forward entry
            // added just above remains in _map.
            _reverseMap.Add(obj2, obj1);
        }

        /// <summary>
        /// Transfer to internal, through _reverseMap; e.g. TransferParseMethod.XPath gives
        /// ParseMethod.Xml.
        /// </summary>
        public T Resolve(T1 obj)
        {
            if (!_reverseMap.TryGetValue(obj, out var result))
            {
                // Unregistered input returns default(T), the enum's zero value, with no exception,
                // so a caller cannot tell it apart from a real mapping to that value.
                return default(T);
            }
            return result;
        }

        /// <summary>
        /// Internal to transfer, through _map; e.g. ActivityType.StepActivity gives
        /// TransferActivityType.TransitionActivity.
        /// </summary>
        public T1 Resolve(T obj)
        {
            if (!_map.TryGetValue(obj, out var result))
            {
                // The same silent fallback in this direction: default(T1).
                return default(T1);
            }
            return result;
        }
    }
}
