// Stand-in for the Calbetro platform (not its code): the names of classes and predicates of the fact store.
using Calbetro.Logics;

namespace Calbetro.Platform.Core.Names
{
    public static class Common
    {
        public static readonly QName Uid = new QName("cmw.uid");
    }

    public static class Account
    {
        public static readonly QName AccountClass = new QName("cmw.account.Account");
        public static readonly QName Group = new QName("cmw.account.Group");
    }

    public static class Activity
    {
        public static readonly QName EventTriggerSourcePrototype = new QName("cmw.eventTrigger.sourcePrototype");
    }

    public static class Container
    {
        public static readonly QName Template = new QName("cmw.container.Container");
        public static readonly QName PrototypeId = new QName("cmw.container.prototypeId");
        public static readonly QName Security = new QName("cmw.container.security");
    }

    public static class Dataset
    {
        public static readonly QName Container = new QName("cmw.dataset.container");
    }

    public static class Library
    {
        public static readonly QName LibraryTemplate = new QName("cmw.library.Library");
    }

    public static class Task
    {
        public static readonly QName TaskContainerTemplate = new QName("cmw.task.TaskContainer");
    }

    public static class Property
    {
        public static readonly QName PropertyTemplate = new QName("cmw.property.Property");
    }

    public static class Prototype
    {
        public static readonly QName CustomProperty = new QName("cmw.prototype.customProperty");
        public static readonly QName PrototypeProperty = new QName("cmw.prototype.property");
        public static readonly QName Workflow = new QName("cmw.prototype.workflow");
        public static readonly QName WordTemplate = new QName("cmw.prototype.wordTemplate");
        public static readonly QName TemplateFile = new QName("cmw.prototype.TemplateFile");
        public static readonly QName TemplateFileId = new QName("cmw.prototype.templateFileId");
        public static readonly QName TemplateFileStreamId = new QName("cmw.prototype.templateFileStream");
    }

    public static class Requestor
    {
        public static readonly QName RequestorWorkspaceClass = new QName("cmw.requestor.RequestorWorkspace");
    }

    public static class UserObject
    {
        public static readonly QName UserObjectTemplate = new QName("cmw.userObject.UserObjectTemplate");
    }

    public static class Workspace
    {
        public static readonly QName WorkspaceTemplate = new QName("cmw.workspace.Workspace");
    }
}

namespace Calbetro.Tracker.Core.Names
{
    public static class Tracker
    {
        public static readonly QName TrackerTemplate = new QName("cmw.tracker.Tracker");
        public static readonly QName RequestorItems = new QName("cmw.tracker.requestorItems");
    }

    public static class Workflow
    {
        public static readonly QName Events = new QName("cmw.workflow.events");
        public static readonly QName Transitions = new QName("cmw.workflow.transitions");
        public static readonly QName EventAutoTransition = new QName("cmw.workflow.eventAutoTransition");
        public static readonly QName StateName = new QName("cmw.workflow.stateName");
        public static readonly QName StateIsSystem = new QName("cmw.workflow.stateIsSystem");
        public static readonly QName LetterAttachmentStreamId = new QName("cmw.workflow.letterAttachmentStream");
    }
}
