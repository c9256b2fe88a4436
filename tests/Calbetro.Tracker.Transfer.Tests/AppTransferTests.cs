/*
 * Checks that one application survives export and import through its archive, and tests the user
 * matching and converters that the transfer relies on. Most tests import the TrackerApp test
 * files, either as a new container or over an existing one when a container id is passed. They
 * then either export the container and read its archive entries as JSON, or read the platform
 * inside Query, which returns whatever its function returns. Conflicts with an existing property
 * or export template are tried with each ImportConflictResolveType. The last three tests call
 * GetUsersMap, ActivityTransferConverter and TransferEnumConverters directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform;
using Calbetro.Platform.Core;
using Calbetro.Platform.DomainModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Names = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Transfer.Tests
{
    public class AppTransferTests : TransferTest
    {
        [Fact]
        public void ExportApp_WritesEveryPartWithItsFiles()
        {
            // The import returns an AppConfig whose Container is the new container's id as a
            // string; ExportApp turns it back into a map from archive entry name to bytes.
            var app = ImportApp(Archive(Files("TrackerApp")));

            var entries = ExportApp(app.Container);

            // Ordinal sorting fixes the expected order: "Security.json" comes before "Streams/",
            // and the folder entry "Streams/" is listed on its own, ahead of its files.
            // "Users.json" follows because 'U' sorts after 'S'.
            Assert.Equal(new[]
            {
                "EmailNotification.json", "EventTriggers.json", "ExportConfig.json", "ExportTemplates.json", "Form.json", "Lists.json",
                "Properties.json", "Security.json", "Streams/", "Streams/card.docx", "Streams/guide.txt", "Users.json", "Workflow.json"
            }, entries.Keys.OrderBy(x => x, System.StringComparer.Ordinal));
            // Stream files must come back byte for byte as they are in the test data folder.
            Assert.Equal(File.ReadAllBytes(DataPath("TrackerApp/Streams/card.docx")), entries["Streams/card.docx"]);
            Assert.Equal(File.ReadAllBytes(DataPath("TrackerApp/Streams/guide.txt")), entries["Streams/guide.txt"]);
            var workflow = Json(entries, "Workflow.json");
            var work = workflow["Events"].Single(x => (string)x["Uid"] == "ev-work");
            // Ids inside the export must agree: the work event's time-based transition holds the
            // exported id of the transition whose uid is tr-close.
            Assert.Equal((string)workflow["Transitions"].Single(x => (string)x["Uid"] == "tr-close")["Id"], (string)work["TimebasedTransition"]["Transition"]);
            var mail = Json(entries, "EventTriggers.json").Single(x => (string)x["Uid"] == "trg-work");
            // A trigger is tied to its event by the event's exported id, not by its uid.
            Assert.Equal((string)work["Id"], (string)mail["Origin"]["RelativeId"]);
            // The activity type is written as a TransferActivityType, and the activity's
            // persistent id is kept from the archive.
            Assert.Equal(TransferActivityType.EmailActivity, mail["Activities"][0]["ActivityType"].ToObject<TransferActivityType>());
            Assert.True((bool)mail["Activities"][0]["ConfirmBeforeSend"]);
            Assert.Equal("act-mail", (string)mail["Activities"][0]["Id"]["PersistentId"]);
            var owner = Json(entries, "EventTriggers.json").Single(x => (string)x["Uid"] == "trg-owner");
            // The restriction rule names the property by its id, and a transition that is not set
            // is written as an explicit JSON null rather than left out.
            Assert.Equal("prop.title", (string)owner["Activities"][1]["RestrictionRule"]["RelativeId"]);
            Assert.Equal(JTokenType.Null, owner["Activities"][2]["Transition"].Type);
        }

        [Fact]
        public void ImportApp_AsNew_CreatesTheApplicationWithLocalAccounts()
        {
            var app = ImportApp(Archive(Files("TrackerApp")));

            Query(context =>
            {
                // The container id is a string and must become a QName for the platform queries
                // below.
                var id = app.Container.ToQName();
                // The new application keeps the uid that the archive gives it.
                Assert.Equal("app-requests", context.GetUId(id));
                Assert.Equal(PrototypeKind.TrackerPrototype, PrototypeHelper.GetKind(context, id));
                // The new container must be among the "item" objects of the test workspace,
                // compared by their "id" values.
                Assert.Contains(app.Container, Platform.ContainerManager.WorkspaceManager.Get(context, Workspace).GetObjects("item").Select(x => x.GetValueOrDefault("id")));
                // The custom properties keep the archive's order, because Assert.Equal compares
                // sequences in order.
                Assert.Equal(new[] { "prop.title", "prop.owner" }, context.Model.GetFacts(app.PrototypeId, Names.Prototype.CustomProperty).Select(x => x.LocalName));
                // user.7 by full name, user.8 by e-mail; user.9 and group.77 are not known here, the property is kept
                var role = Platform.ContainerSecurityManager.GetSecurityConfiguration(context, id).GetAsEnumerable<Dictionary<string, object>>("roles").Single();
                Assert.Equal(new[] { "account.1", "account.2", "prop.owner", "cmw.group.Everyone" }, role.GetAsEnumerable<string>("roleMember"));
                // Query needs a result, so the assertions return a dummy 0.
                return 0;
            });
        }

        [Fact]
        public void ImportApp_OverItself_ExportsTheSame()
        {
            var app = ImportApp(Archive(Files("TrackerApp")));
            var before = ExportApp(app.Container);

            // Passing the container id imports over that application instead of creating a second
            // one.
            ImportApp(Archive(Files("TrackerApp")), app.Container);

            var after = ExportApp(app.Container);
            // Every entry is compared as UTF-8 text, so a mismatch in a JSON entry shows as
            // readable text; equal bytes always decode to equal strings.
            Assert.Equal(before.Keys, after.Keys);
            foreach (var entry in before)
                Assert.Equal(Encoding.UTF8.GetString(entry.Value), Encoding.UTF8.GetString(after[entry.Key]));
        }

        [Fact]
        public void ImportApp_OverExisting_EditsTheListOfThatApplication()
        {
            var first = ImportApp(Archive(Files("TrackerApp")));
            var second = ImportApp(Archive(Files("TrackerApp")));

            // Importing over the second application must edit its one list, not add another. The
            // first application's list must be left alone, so each ends with exactly one.
            ImportApp(Archive(Files("TrackerApp")), second.Container);

            // A local function, so that each application's lists are counted in a separate query.
            int Lists(AppConfig app) => Query(context => Platform.DataSetManager.List(context, app.Container).Count());
            Assert.Equal(1, Lists(first));
            Assert.Equal(1, Lists(second));
        }

        [Fact]
        public void ImportApp_OverExisting_KeepsTheOtherSourcesOfAList()
        {
            // LibraryApp is imported first so that an application with uid app-assets exists for
            // the list to name as a source.
            ImportApp(Archive(Files("LibraryApp")));
            var app = ImportApp(Archive(Files("TrackerApp")));
            var files = Files("TrackerApp");
            // Puts app-assets in front of the list's existing source containers in the archive.
            // The assertion below still expects app-requests first.
            Replace(files, "Lists.json", "\"SourceContainers\": [", "\"SourceContainers\": [ { \"RelativeId\": \"library.21\", \"PersistentId\": \"app-assets\" },");

            ImportApp(Archive(files), app.Container);

            var list = Json(ExportApp(app.Container), "Lists.json").Single();
            // The list's own application and the added source must both be kept after the import
            // over the existing application.
            Assert.Equal(new[] { "app-requests", "app-assets" }, list["SourceContainers"].Select(x => (string)x["PersistentId"]));
        }

        [Fact]
        public void ImportApp_OverExisting_ResolvesAnExistingProperty()
        {
            var app = ImportApp(Archive(Files("TrackerApp")));
            var renamed = Files("TrackerApp");
            // Renaming the property in the archive gives the import a conflict on the existing id
            // prop.title.
            Replace(renamed, "Properties.json", "\"Name\": \"Title\"", "\"Name\": \"Headline\"");
            string Title() => Query(context => Platform.PrototypePropertyManager.GetUserPropertyConfiguration(context, "prop.title".ToQName()).Name);

            // AbortOperation throws, names the property in its message and leaves the old name.
            // UseCurrent does not throw and also keeps the current name. Only Rewrite takes the
            // archive's name.
            var abort = Assert.Throws<PropertyWithThisIdAlreadyExists>(() => ImportApp(Archive(renamed), app.Container, ImportConflictResolveType.AbortOperation));
            Assert.Contains("prop.title", abort.Message);
            Assert.Equal("Title", Title());
            ImportApp(Archive(renamed), app.Container, ImportConflictResolveType.UseCurrent);
            Assert.Equal("Title", Title());
            ImportApp(Archive(renamed), app.Container, ImportConflictResolveType.Rewrite);
            Assert.Equal("Headline", Title());
        }

        [Fact]
        public void ImportApp_ResolvesOnlyAnExportTemplateThatTheApplicationHas()
        {
            // As a new application, "first" has nothing to conflict with, so AbortOperation does
            // not throw here.
            var first = ImportApp(Archive(Files("TrackerApp")), resolve: ImportConflictResolveType.AbortOperation);
            var second = ImportApp(Archive(Files("TrackerApp")));
            var renamed = Files("TrackerApp");
            Replace(renamed, "ExportTemplates.json", "\"Name\": \"Request card\"", "\"Name\": \"Card\"");
            string Template(AppConfig app) => (string)Json(ExportApp(app.Container), "ExportTemplates.json").Single()["Name"];

            // The renamed template conflicts with the one "second" already has: UseCurrent keeps
            // it and Rewrite replaces it.
            ImportApp(Archive(renamed), second.Container, ImportConflictResolveType.UseCurrent);
            Assert.Equal("Request card", Template(second));
            ImportApp(Archive(renamed), second.Container, ImportConflictResolveType.Rewrite);
            Assert.Equal("Card", Template(second));
            // The rewrite changes only the target application's template, and the other
            // application's copy keeps its name.
            Assert.Equal("Request card", Template(first));
        }

        [Fact]
        public void ImportApp_OfAnotherKindOverAnApplication_IsRefused()
        {
            var tracker = ImportApp(Archive(Files("TrackerApp")));
            var library = ImportApp(Archive(Files("LibraryApp")));

            // LibraryApp is imported as a library prototype, which is the kind the two imports
            // below collide with.
            Assert.Equal(PrototypeKind.LibraryPrototype, Query(context => PrototypeHelper.GetKind(context, library.Container.ToQName())));
            // An archive of one kind imported over a container of the other kind is refused in
            // both directions.
            Assert.Throws<WrongImportApplicationTypeException>(() => ImportApp(Archive(Files("LibraryApp")), tracker.Container));
            Assert.Throws<WrongImportApplicationTypeException>(() => ImportApp(Archive(Files("TrackerApp")), library.Container));
            // a task container is made only by a system import
            Assert.Throws<WrongImportApplicationTypeException>(() => ImportApp(Archive(Files("TaskApp"))));
        }

        [Fact]
        public void ImportApp_WritesNoStreamOutsideTheUploadFolder()
        {
            var files = Files("TrackerApp");
            // An entry name with ".." that would resolve to the folder above the one that streams
            // are written to.
            files["Streams/../escaped.txt"] = Encoding.UTF8.GetBytes("climbed out");

            ImportApp(Archive(files));

            // Nothing may be written beside the upload folder, while a regular stream such as
            // guide.txt still lands inside it.
            Assert.False(File.Exists(Path.Combine(Folder, "escaped.txt")));
            Assert.True(File.Exists(Path.Combine(Folder, "upload", "guide.txt")));
        }

        [Fact]
        public void GetUsersMap_MatchesByFullNameThenByEmail()
        {
            // user.7 and user.8 carry the same e-mail apart from case yet map to different
            // accounts, so user.7 is matched by full name before e-mail is tried. user.9 matches
            // no account.
            var map = Query(context => AppTransfer.GetUsersMap(context, new[]
            {
                new TransferUserModel { Id = "user.7", FullName = "anna berg", Email = "boris@example.com" },
                new TransferUserModel { Id = "user.8", FullName = "B. Lind", Email = "BORIS@example.com" },
                new TransferUserModel { Id = "user.9", FullName = "Gus Host", Email = "gus@example.com" }
            }));

            // An unmatched user gets no entry in the map at all, rather than an entry with a null
            // value.
            Assert.Equal(new Dictionary<string, string> { { "user.7", "account.1" }, { "user.8", "account.2" } }, map);
        }

        [Fact]
        public void ActivityTransferConverter_ReadsEachActivityAsItsClass()
        {
            // Json.NET accepts single quotes. One nested activity gives its type as a number under
            // a lower-case key, the other gives it by name; the last top-level item has no type.
            const string json = "[{'ActivityType':'ReferenceObjectActivity','ReferenceExpression':'$request','Activities':["
                                + "{'activityType':7,'Subject':'In work'},{'ActivityType':'TransitionActivity','Transition':{'RelativeId':'transition.54'}}]},"
                                + "{'Name':'no type'}]";
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new ActivityTransferConverter());

            var activities = JsonConvert.DeserializeObject<List<BaseTransferActivity>>(json, settings);

            var reference = Assert.IsType<TransferReferenceObjectActivity>(activities[0]);
            Assert.Equal("$request", reference.ReferenceExpression);
            // The numbered, lower-case type must still pick the e-mail class, so both spellings of
            // the type key are read.
            Assert.Equal("In work", Assert.IsType<TransferEmailActivity>(reference.Activities[0]).Subject);
            Assert.Equal("transition.54", Assert.IsType<TransferTransitionActivity>(reference.Activities[1]).Transition.RelativeId);
            // An item without a type is read as the base class instead of failing.
            Assert.IsType<BaseTransferActivity>(activities[1]);
        }

        [Fact]
        public void TransferEnumConverters_MapRenamedMembersBothWaysAndTheRestToDefault()
        {
            var converters = new TransferEnumConverters();

            // Resolve works in both directions: from platform to transfer enums here, and from
            // transfer to platform enums in the next assertion.
            Assert.Equal(TransferEventTriggerType.OnBeforeDelete, converters.EventTriggerTypeMap.Resolve(EventTriggerType.OnDelete));
            Assert.Equal(EventTriggerType.OnStepTransition, converters.EventTriggerTypeMap.Resolve(TransferEventTriggerType.OnTransition));
            Assert.Equal(TransferActivityType.TransitionActivity, converters.ActivityTypeMap.Resolve(ActivityType.StepActivity));
            Assert.Equal(ParseMethod.Xml, converters.ParseMethodMap.Resolve(TransferParseMethod.XPath));
            Assert.Equal(AuthenticationModeTransfer.Hmac, converters.AuthenticationModeMap.Resolve(AuthenticationMode.Hmac));
            // A value with no mapping, here the cast 42, resolves to default(AccessType) instead
            // of throwing.
            Assert.Equal(default(AccessType), converters.AccessTypeMap.Resolve((TransferAccessType)42));
        }
    }
}
