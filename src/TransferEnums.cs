/*
 * Holds the enumerations that transferred configuration uses for kinds, events, actions, data
 * types, access levels, request settings, import parts and conflict handling. Their members carry
 * numbers in declaration order, and an unset field of each type takes the member numbered 0.
 */
namespace Calbetro.Tracker.Transfer
{
    public enum TransferActivityType
    {
        /// <summary>
        /// Undefined is 0, the value of an unset field; ActivityTransferConverter maps it, and any
        /// type without a class, to BaseTransferActivity.
        /// </summary>
        Undefined,
        /// <summary>
        /// Members are numbered by position, this one 1 and ServiceCallActivity 9. Inserting or
        /// reordering members changes what stored numeric values mean, while string values are
        /// matched by name.
        /// </summary>
        ObjectPropertyActivity,
        ReferenceObjectActivity,
        SourceAttachmentActivity,
        TransitionActivity,
        UploadAttachmentActivity,
        RestrictionActivity,
        EmailActivity,
        CommentActivity,
        ServiceCallActivity
    }

    public enum TransferEventTriggerType
    {
        /// <summary>
        /// As in the other enums that start with Undefined, 0 marks a trigger type that was never
        /// set.
        /// </summary>
        Undefined,
        OnCreate,
        OnChange,
        OnBeforeDelete,
        OnAfterDelete,
        OnPropertyChange,
        OnStepEnter,
        OnStepLeave,
        OnTransition,
        OnTaskCreate,
        OnTaskEdit,
        OnTaskComplete,
        OnTaskDelete,
        OnCommentAdd,
        OnCommentEdit,
        OnSchedule,
        OnEmailMessage
    }

    public enum TransferActionType
    {
        Undefined,
        Add,
        Change,
        Clear,
        Remove,
        Replace,
        Create,
        CreateAdd,
        CreateReplace
    }

    public enum TransferSourceAttachType
    {
        Undefined,
        ItemAttachment,
        ItemByTemplate,
        UploadedAttachment
    }

    public enum TransferWorkflowEventType
    {
        Undefined,
        Start,
        Intermediate,
        Stop
    }

    public enum TransferWorkflowParallelGatewayType
    {
        Undefined,
        Fork,
        Join
    }

    public enum TransferTriggerAction
    {
        Undefined,
        Add,
        Replace,
        Remove,
        Clear
    }

    public enum TransferPropertyDataType
    {
        Undefined,
        String,
        Integer,
        Decimal,
        Boolean,
        DateTime,
        Duration,
        Account,
        Attachment,
        Comments,
        Enum,
        Instance
    }

    public enum TransferAccessType
    {
        /// <summary>
        /// This enum has no Undefined member, so an unset access field reads as Editable.
        /// </summary>
        Editable,
        Readonly,
        Hidden
    }

    public enum TransferHttpMethod
    {
        /// <summary>
        /// GET is 0, so a request with no method set is a GET.
        /// </summary>
        GET,
        POST,
        PUT,
        DELETE
    }

    public enum TransferParseMethod
    {
        /// <summary>
        /// AsIs is 0, the parse method an unset field takes.
        /// </summary>
        AsIs,
        Header,
        JsonPath,
        XPath
    }

    public enum AuthenticationModeTransfer
    {
        /// <summary>
        /// None is 0, so an unset authentication mode means none.
        /// </summary>
        None,
        Basic,
        Hmac,
        OAuth1,
        OAuth2
    }

    /// <summary>
    /// The part of a system import that an <see cref="ImportError"/> is about.
    /// </summary>
    public enum TransferredObject
    {
        /// <summary>
        /// Workspace is 0, so an ImportError without a set part is reported against a workspace.
        /// </summary>
        Workspace,
        Application,
        WebServiceEndpoint,
        Global,
        Customization,
        Requestor
    }

    public enum ActorTypes
    {
        User,
        Group,
        Other
    }

    /// <summary>
    /// What an import does with a property that exists already.
    /// </summary>
    public enum ImportConflictResolveType
    {
        /// <summary>
        /// AbortOperation is 0, so an import that leaves this unset aborts on a property that
        /// exists already.
        /// </summary>
        AbortOperation,
        Rewrite,
        UseCurrent
    }
}
