/*
 * Shared base for transfer tests that build zip archives from data folders on disk, import them
 * through the app and system transfer managers, and read exports back as name-to-bytes maps. The
 * constructor resets the static platform, points uploads at a per-test temporary folder and seeds
 * accounts, a group and a workspace; Dispose removes that folder. Test parallelization is disabled
 * for the assembly because every test resets and reuses the single static application instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Calbetro.Platform.Core;
using Calbetro.Platform.Infrastructure;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calbetro.Tracker.Transfer.Tests
{
    /// <summary>
    /// Each test starts from a fresh platform with the accounts Anna Berg and Boris Lind, the group Support
    /// and the workspace Operations, and its own upload folder.
    /// </summary>
    public abstract class TransferTest : IDisposable
    {
        protected static Application Platform => Application.Instance;
        protected readonly AppTransferManager AppTransfer = new AppTransferManager();
        protected readonly SystemTransferManager SystemTransfer;
        protected readonly string Workspace;
        /// <summary>
        /// Each test instance gets its own folder under the system temp path, named by a fresh GUID
        /// in hyphen-free form.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "calbetro-tests", Guid.NewGuid().ToString("N"));

        protected TransferTest()
        {
            // The folder is created before the reset so the upload directory under it has a place
            // to live.
            Directory.CreateDirectory(Folder);
            Application.Reset();
            WebConfiguration.UploadDir = Path.Combine(Folder, "upload");
            // The system manager is built on the same app manager instance, so both share one app
            // import and export path.
            SystemTransfer = new SystemTransferManager(AppTransfer);
            using (var context = Platform.CreateTransactionContext())
            {
                Platform.AccountManager.CreateAccount(context, new Dictionary<string, object> { { "id", "account.1" }, { "fullName", "Anna Berg" }, { "mbox", "anna@example.com" } });
                Platform.AccountManager.CreateAccount(context, new Dictionary<string, object> { { "id", "account.2" }, { "fullName", "Boris Lind" }, { "mbox", "boris@example.com" } });
                Platform.AccountManager.CreateGroup(context, new Dictionary<string, object> { { "id", "group.1" }, { "groupName", "Support" } });
                // Workspace keeps the local name of the created workspace, which ImportApp later
                // passes as the target workspace id.
                Workspace = Platform.ContainerManager.WorkspaceManager.Create(context, null, null, new Dictionary<string, object> { { "name", "Operations" } }).LocalName;
                // Without the commit the seeded accounts, group and workspace would not be stored
                // for the test.
                context.Commit();
            }
        }

        public void Dispose()
        {
            // Recursive delete removes the upload folder and anything the test wrote under it.
            Directory.Delete(Folder, true);
        }

        protected static string DataPath(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        /// <summary>The files of data folders, each as "Folder" or "Folder=prefix/".</summary>
        protected static Dictionary<string, byte[]> Files(params string[] parts)
        {
            var files = new Dictionary<string, byte[]>();
            foreach (var part in parts.Select(x => x.Split('=')))
            {
                var folder = DataPath(part[0]);
                // Keys are paths relative to the data folder with forward slashes, after the
                // optional prefix; for "TrackerApp=Apps/app-requests/", a file at
                // TrackerApp/form/a.json becomes "Apps/app-requests/form/a.json". A later part
                // that yields an equal key overwrites the earlier bytes.
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    files[(part.Length > 1 ? part[1] : "") + Path.GetRelativePath(folder, file).Replace('\\', '/')] = File.ReadAllBytes(file);
            }
            return files;
        }

        protected static Dictionary<string, byte[]> SystemFiles()
        {
            // Builds the system archive layout: system files at the root and the two app folders
            // under their Apps/ prefixes.
            return Files("System", "TrackerApp=Apps/app-requests/", "LibraryApp=Apps/app-assets/");
        }

        protected static void Replace(Dictionary<string, byte[]> files, string name, string text, string replacement)
        {
            // Content is decoded as UTF-8 and must contain the text, so a test fails early if the
            // data file no longer has the expected snippet.
            var content = Encoding.UTF8.GetString(files[name]);
            Assert.Contains(text, content);
            files[name] = Encoding.UTF8.GetBytes(content.Replace(text, replacement));
        }

        protected static MemoryStream Archive(Dictionary<string, byte[]> files)
        {
            var stream = new MemoryStream();
            // The archive is created with leaveOpen set, so disposing it writes the central
            // directory but keeps the stream usable.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    using (var entry = zip.CreateEntry(file.Key).Open())
                        entry.Write(file.Value, 0, file.Value.Length);
                }
            }
            // Rewinding lets the caller read the archive from its start.
            stream.Position = 0;
            return stream;
        }

        protected static Dictionary<string, byte[]> Entries(byte[] archive)
        {
            using (var zip = new ZipArchive(new MemoryStream(archive)))
            {
                // Each entry is read fully into memory; duplicate entry names would make
                // ToDictionary throw.
                return zip.Entries.ToDictionary(x => x.FullName, x =>
                {
                    using (var content = new MemoryStream())
                    {
                        x.Open().CopyTo(content);
                        return content.ToArray();
                    }
                });
            }
        }

        protected static JToken Json(Dictionary<string, byte[]> entries, string name)
        {
            return JToken.Parse(Encoding.UTF8.GetString(entries[name]));
        }

        /// <summary>Imports as the example does: as a new application in the workspace, or over the container.</summary>
        protected AppConfig ImportApp(Stream archive, string container = null, ImportConflictResolveType resolve = ImportConflictResolveType.Rewrite)
        {
            // With no container, the app is created in the seeded workspace under a fixed name;
            // with a container, only the container is set so the import goes over that existing
            // app. Every import setting is switched on.
            return AppTransfer.ImportApp(new ImportConfigurationModel
            {
                WorkspaceId = container == null ? new[] { Workspace } : null,
                AppConfig = container == null ? new AppConfig { AppName = "Service requests", PrototypeName = "Service requests" } : new AppConfig { Container = container },
                Resolve = resolve,
                Settings = new ImportConfigurationSettingsModel
                {
                    ImportEmailNotification = true, ImportProperties = true, ImportForm = true, ImportSecurity = true, ImportLists = true,
                    ImportExportTemplates = true, ImportWorkflow = true, ImportEventTriggers = true
                }
            }, archive);
        }

        protected Dictionary<string, byte[]> ExportApp(string container)
        {
            return Query(context =>
            {
                // The container string is converted to a name, and its prototype id is read from
                // the model in the same query context used for the export.
                var app = Calbetro.Logics.QNameExtensions.ToQName(container);
                return Entries(AppTransfer.ExportApp(context, app, context.Model.GetFact(app, Calbetro.Platform.Core.Names.Container.PrototypeId)));
            });
        }

        protected T Query<T>(Func<RequestContext, T> query)
        {
            // The query context is disposed as soon as the delegate returns, so the result must
            // not depend on it afterwards.
            using (var context = Platform.CreateQueryContext(RequestContext.RequestOptions.Default))
                return query(context);
        }

        protected static SystemImportConfiguration AllParts()
        {
            // Switches on all six system import parts.
            return new SystemImportConfiguration
            {
                ImportWorkspaces = true, ImportApplications = true, ImportCustomizationSettings = true,
                ImportGlobalSettings = true, ImportRequestorPagesSettings = true, ImportEmailChannelsSettings = true
            };
        }
    }
}
