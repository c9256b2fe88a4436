/*
 * Checks the system-wide transfer, whose archive holds global settings, groups, workspaces,
 * customization, requestor pages, web service endpoints and the applications under Apps/<uid>/.
 * SystemTransfer.Import returns the errors it met, so an empty result is a successful import. Each
 * error gives the kind and name or persistent id of the object that failed, along with the
 * message. Tests export again and read the entries as JSON, or query the platform, covering
 * repeated imports, a move to a reset platform, missing or null parts, a failing import that keeps
 * nothing, unsafe entry names and parts switched off in the configuration.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;
using Calbetro.Texts.Text.Cmw.Tracker.Exceptions;
using Xunit;
using Names = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Transfer.Tests
{
    public class SystemTransferTests : TransferTest
    {
        [Fact]
        public void SystemExport_WritesTheWholeConfiguration()
        {
            // The archive is imported with the configuration from AllParts, the same one that the
            // last test switches parts off from.
            Assert.Empty(SystemTransfer.Import(Archive(SystemFiles()), AllParts()));

            // SystemExport gives a sequence, while Export gives bytes; Entries is given an array
            // of the first here and the byte array of the second in later tests.
            var entries = Entries(SystemTransfer.SystemExport().ToArray());

            // Each application is exported under a folder named by its uid, streams included.
            Assert.Contains("Apps/app-requests/Workflow.json", entries.Keys);
            Assert.Contains("Apps/app-requests/Streams/card.docx", entries.Keys);
            Assert.Contains("Apps/app-assets/Lists.json", entries.Keys);
            var operations = Json(entries, "Workspaces.json")["Workspaces"].Single(x => (string)x["UId"] == "ws-ops");
            // The workspace lists its applications by uid, in order.
            Assert.Equal(new[] { "app-requests", "app-assets" }, operations["Applications"].ToObject<string[]>());
            Assert.Equal("Members", (string)operations["SecurityRoles"][0]["Name"]);
            Assert.Equal("Support", (string)Json(entries, "Groups.json").Single()["Name"]);
            Assert.True((bool)Json(entries, "Global.json")["EnableHistoryMerge"]);
            var customization = Json(entries, "Customization/Customization.json");
            Assert.Equal("Calbetro Demo", (string)customization["CompanyName"]);
            // The large logo is stored under the name that LogoFileId gives, inside
            // Customization/, and must equal the source image byte for byte.
            Assert.Equal(File.ReadAllBytes(DataPath("System/Customization/logo-large.png")), entries["Customization/" + customization["LogoFileId"]]);
            // A requestor page refers to its application by persistent id.
            Assert.Equal("app-requests", (string)Json(entries, "RequestorPages.json").Single()["Applications"][0]["PersistentId"]);
            var endpoint = Json(entries, "WebServiceEndpoints.json").Single();
            Assert.Equal(AuthenticationModeTransfer.Hmac, endpoint["AuthenticationMode"].ToObject<AuthenticationModeTransfer>());
            Assert.Equal("demo", (string)endpoint["Headers"]["X-Tenant"]);
        }

        [Fact]
        public void SystemImport_AgainEditsWhatIsThereAndAddsNothing()
        {
            // The test archive, then the platform's own export, then the test archive again; each
            // import must report no errors.
            Assert.Empty(SystemTransfer.Import(Archive(SystemFiles()), AllParts()));
            Assert.Empty(SystemTransfer.Import(new MemoryStream(SystemTransfer.Export()), AllParts()));
            Assert.Empty(SystemTransfer.Import(Archive(SystemFiles()), AllParts()));

            // The counts below hold after three imports only if repeated imports edit the objects
            // they match instead of adding copies.
            var apps = Query(context => Platform.ContainerManager.ListAvailableContainers(context).Select(x => x.GetValueOrDefault("id")).ToList());
            Assert.Equal(2, apps.Count);
            Assert.Equal(3, Query(context => Platform.ContainerManager.WorkspaceManager.ListAll(context).Count()));
            Assert.Single(Query(context => Core.Application.Instance.WebServiceCallManager.ListEndpoints(context)));
            Assert.Single(Query(context => context.Model.GetSubjects(Logics.Names.Common.A, Names.Requestor.RequestorWorkspaceClass)));
            // Only the tracker application's container id starts with "tracker", so Single picks
            // it out.
            var tracker = ExportApp(apps.Single(x => x.StartsWith("tracker")));
            // group.77 is the group of the same name here
            Assert.Contains("group.1", Json(tracker, "Security.json")[0]["roleMember"].ToObject<string[]>());
            // each application's triggers are imported with its own events
            var work = Json(tracker, "Workflow.json")["Events"].Single(x => (string)x["Uid"] == "ev-work");
            Assert.Equal((string)work["Id"], (string)Json(tracker, "EventTriggers.json").Single(x => (string)x["Uid"] == "trg-work")["Origin"]["RelativeId"]);
        }

        [Fact]
        public void SystemTransfer_MovesATaskContainerToAFreshPlatform()
        {
            // Each extra argument puts a test application folder under the given path in the
            // archive, next to the System files.
            var files = Files("System", "TrackerApp=Apps/app-requests/", "LibraryApp=Apps/app-assets/", "TaskApp=Apps/app-tasks/");
            // Adds app-tasks to the workspace's applications. A system import accepts a task
            // container, unlike the single application import in the other test class.
            Replace(files, "Workspaces.json", "\"app-requests\", \"app-assets\"", "\"app-requests\", \"app-assets\", \"app-tasks\"");
            Assert.Empty(SystemTransfer.Import(Archive(files), AllParts()));
            var export = SystemTransfer.Export();

            // After the reset, account.5 is created in a committed transaction, so the import of
            // the earlier export finds only that account.
            Calbetro.Platform.Core.Application.Reset();
            using (var context = Platform.CreateTransactionContext())
            {
                Platform.AccountManager.CreateAccount(context, new Dictionary<string, object> { { "id", "account.5" }, { "fullName", "Boris Lind" }, { "mbox", "boris@example.com" } });
                context.Commit();
            }
            Assert.Empty(SystemTransfer.Import(new MemoryStream(export), AllParts()));

            var entries = Entries(SystemTransfer.Export());
            // The task container keeps its kind after the move.
            Assert.Equal(PrototypeKind.TaskContainer, Json(entries, "Apps/app-tasks/ExportConfig.json")["PrototypeType"].ToObject<PrototypeKind>());
            // user.8 is Boris Lind, known here by e-mail; user.9 is not known
            Assert.Equal(new[] { "account.5" }, Json(entries, "Apps/app-tasks/Security.json")[0]["roleMember"].ToObject<string[]>());
            // Notification recipients are mapped to local accounts in the same way as role
            // members.
            Assert.Equal(new[] { "account.5" }, Json(entries, "Apps/app-tasks/EmailNotification.json")["NotificationSettings"][0]["NotificationRecipient"].ToObject<string[]>());
        }

        [Fact]
        public void SystemImport_TakesAnArchiveWithoutGroupsOrWithAnEmptyEndpoint()
        {
            var files = SystemFiles();
            files.Remove("Groups.json");
            // The endpoint file holds one null item instead of an endpoint object.
            files["WebServiceEndpoints.json"] = Encoding.UTF8.GetBytes("[null]");

            Assert.Empty(SystemTransfer.Import(Archive(files), AllParts()));

            // Both applications are still imported when groups are missing and the endpoint is
            // null.
            Assert.Equal(2, Query(context => Platform.ContainerManager.ListAvailableContainers(context).Count()));
        }

        [Fact]
        public void SystemImport_WithAnError_ReportsItAndKeepsNothing()
        {
            var files = SystemFiles();
            // The requestor page now names an application uid that no application in the archive
            // has.
            Replace(files, "RequestorPages.json", "\"PersistentId\": \"app-requests\"", "\"PersistentId\": \"app-nowhere\"");

            var error = Assert.Single(SystemTransfer.Import(Archive(files), AllParts()));

            // The single error names the requestor page, and its message is the one that
            // ApplicationWithThisUIdNotFoundException gives for that uid.
            Assert.Equal(TransferredObject.Requestor, error.Type);
            Assert.Equal("Help desk", error.TransferedObject.Name);
            Assert.Equal(new ApplicationWithThisUIdNotFoundException("app-nowhere").Message, error.ErrorMessage);
            // Nothing from the archive stays: there are no applications, and only one workspace is
            // left.
            Assert.Empty(Query(context => Platform.ContainerManager.ListAvailableContainers(context)));
            Assert.Single(Query(context => Platform.ContainerManager.WorkspaceManager.ListAll(context)));
        }

        [Fact]
        public void SystemImport_ReportsAnUnexpectedFailureAsServerError()
        {
            var files = SystemFiles();
            // Removes the state of the event whose state has uid st-new from the app-requests
            // workflow.
            Replace(files, "Apps/app-requests/Workflow.json", "\"State\": { \"Id\": \"state.new\", \"Uid\": \"st-new\", \"Name\": \"New\" }", "\"State\": null");

            var error = Assert.Single(SystemTransfer.Import(Archive(files), AllParts()));

            // The failure is reported against the application by its persistent id, with the
            // generic ServerError text instead of a specific message.
            Assert.Equal(TransferredObject.Application, error.Type);
            Assert.Equal("app-requests", error.TransferedObject.PersistentId);
            Assert.Equal(TransferResources.ServerError, error.ErrorMessage);
        }

        [Fact]
        public void SystemImport_RefusesFilesThatAreNoArchiveOrClimbOutOfTheUploadFolder()
        {
            var files = SystemFiles();
            // An entry name that climbs out of the Customization folder makes the whole archive
            // refused.
            files["Customization/../escaped.png"] = Encoding.UTF8.GetBytes("climbed out");

            Assert.Throws<WrongImportFileFormatException>(() => SystemTransfer.Import(Archive(files), AllParts()));
            // The refused entry must not be written beside the upload folder either.
            Assert.False(File.Exists(Path.Combine(Folder, "escaped.png")));
            // Data that is not a zip archive is refused with the same exception.
            Assert.Throws<WrongImportFileFormatException>(() => SystemTransfer.Import(new MemoryStream(Encoding.UTF8.GetBytes("not a zip")), AllParts()));
        }

        [Fact]
        public void SystemImport_LeavesThePartsThatAreSwitchedOff()
        {
            // Starts from AllParts and switches off the global, customization and requestor page
            // parts only.
            var configuration = AllParts();
            configuration.ImportGlobalSettings = false;
            configuration.ImportCustomizationSettings = false;
            configuration.ImportRequestorPagesSettings = false;

            Assert.Empty(SystemTransfer.Import(Archive(SystemFiles()), configuration));

            // The switched-off parts keep the platform's values: history merge stays off, with no
            // company name, no large logo and no requestor workspace.
            Assert.False(Platform.ConfigManager.GetActiveConfiguration().GetValueOrDefault<bool>("historyMergeEnabled"));
            Assert.Null(Query(context => Platform.CustomizationManager.GetConfiguration(context).GetValueOrDefault<string>("companyName")));
            Assert.False(Query(context => Platform.CustomizationManager.GetConfiguration(context).GetValueOrDefault<bool>("hasLargeLogo")));
            Assert.Empty(Query(context => context.Model.GetSubjects(Logics.Names.Common.A, Names.Requestor.RequestorWorkspaceClass)));
            // The applications are still imported, because their part stays on.
            Assert.Equal(2, Query(context => Platform.ContainerManager.ListAvailableContainers(context).Count()));
        }
    }
}
