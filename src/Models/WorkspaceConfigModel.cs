/*
 * Workspace transfer shapes: a versioned container holds workspace records, each listing creator
 * details, a description, effective privilege text, application strings, and security roles with
 * member strings. The explicit parameterless constructors do nothing beyond the implicit default,
 * so every collection starts null.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class WorkspacesTransferModel
    {
        public string Version { get; set; }
        public IEnumerable<WorkspaceConfigModel> Workspaces { get; set; }
    }

    public class WorkspaceConfigModel
    {
        public string Id { get; set; }
        public string UId { get; set; }
        public string CreatorId { get; set; }
        public string CreatorName { get; set; }
        public string Description { get; set; }
        public string EffectivePrivilege { get; set; }
        public string Name { get; set; }
        public IEnumerable<string> Applications { get; set; }
        public IEnumerable<RoleTransferModel> SecurityRoles { get; set; }
        public WorkspaceConfigModel() { }
    }

    public class RoleTransferModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IEnumerable<string> RoleMembers { get; set; }
        
        public RoleTransferModel() { }
    }
}
