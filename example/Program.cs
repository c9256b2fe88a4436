/*
 * A console loop that first optionally loads accounts, groups and workspaces from a JSON seed file
 * in one transaction, then reads commands from standard input line by line. Each line is split
 * into words, checked against a minimum argument count and dispatched to list applications, import
 * or update an application from a file, export an application or the whole system to a file, or
 * import a system file. Every seed and command runs inside Try, so a failing step prints one error
 * line and the loop goes on with the next line. The system transfer manager is built over the same
 * app transfer manager that the application commands use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbetro.Logics;
using Calbetro.Platform.Core;
using Newtonsoft.Json.Linq;
using Names = Calbetro.Platform.Core.Names;

namespace Calbetro.Tracker.Transfer.Example
{
    /// <summary>
    /// A console host of the transfer module on one (stand-in) platform, as the platform's administration pages would use it.
    /// Reads commands, one a line, from standard input; the optional argument is a seed file of accounts, groups and workspaces.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed after any rejected command line, so it must stay in step with the keys of
        /// Arguments.
        /// </summary>
        private const string Usage = "commands: apps | import-app FILE WORKSPACE-ID APP-NAME | update-app FILE APP-ID [abort|rewrite|keep]"
                                     + " | export-app APP-ID FILE | export-system FILE | import-system FILE";

        /// <summary>
        /// The minimum number of words after the command name; extra words are allowed, so
        /// "export-app X" (1 &lt; 2) is rejected while "import-app f w My App" is accepted.
        /// </summary>
        private static readonly Dictionary<string, int> Arguments = new Dictionary<string, int>
        {
            { "apps", 0 }, { "import-app", 3 }, { "update-app", 2 }, { "export-app", 2 }, { "export-system", 1 }, { "import-system", 1 }
        };

        /// <summary>
        /// Maps the optional fourth word of update-app to a conflict mode; the default comparer
        /// makes the keys case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ImportConflictResolveType> Resolves = new Dictionary<string, ImportConflictResolveType>
        {
            { "abort", ImportConflictResolveType.AbortOperation }, { "rewrite", ImportConflictResolveType.Rewrite }, { "keep", ImportConflictResolveType.UseCurrent }
        };

        private static readonly Application Platform = Application.Instance;
        private static readonly AppTransferManager AppTransferManager = new AppTransferManager();
        /// <summary>
        /// Receives the shared AppTransferManager instance rather than a new one.
        /// </summary>
        private static readonly SystemTransferManager SystemTransferManager = new SystemTransferManager(AppTransferManager);

        public static void Main(string[] args)
        {
            // The seed runs before any command; if it fails, the error is printed and commands are
            // still read.
            if (args.Length > 0)
                Try(() => Seed(args[0]));
            string line;
            // ReadLine returns null at end of input, which ends the program.
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped so that repeated spaces or tabs make no empty words,
                // and a blank line gives no words and is skipped.
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                    Try(() => Run(words));
            }
        }

        /// <summary>
        /// Catches every exception and replaces Environment.NewLine in the message, so each failure
        /// prints as a single line.
        /// </summary>
        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message.Replace(Environment.NewLine, " "));
            }
        }

        private static void Seed(string file)
        {
            var seed = JObject.Parse(File.ReadAllText(file));
            // Every account, group and workspace shares one context, and Commit is reached only
            // after all of them are created.
            using (var context = Platform.CreateTransactionContext())
            {
                foreach (var account in Items(seed, "accounts"))
                    Platform.AccountManager.CreateAccount(context, account);
                foreach (var group in Items(seed, "groups"))
                    Platform.AccountManager.CreateGroup(context, group);
                foreach (var workspace in Items(seed, "workspaces"))
                {
                    var id = Platform.ContainerManager.WorkspaceManager.Create(context, null, null, workspace);
                    Console.WriteLine("workspace " + id + " " + workspace["name"]);
                }
                context.Commit();
            }
        }

        private static IEnumerable<Dictionary<string, object>> Items(JObject seed, string key)
        {
            // A missing key yields an empty list, so a seed file may omit any of the three
            // sections.
            return seed[key]?.ToObject<List<Dictionary<string, object>>>() ?? new List<Dictionary<string, object>>();
        }

        private static void Run(string[] words)
        {
            if (!Arguments.TryGetValue(words[0], out var count) || words.Length - 1 < count)
            {
                Console.WriteLine("unknown command: " + string.Join(" ", words) + " (" + Usage + ")");
                return;
            }
            switch (words[0])
            {
                case "apps":
                    ListApps();
                    break;
                case "import-app":
                    // The name is every word from the fourth on, joined by single spaces, so
                    // "import-app a.zip w1 My App" gives "My App", used as both the application
                    // and the prototype name.
                    var name = string.Join(" ", words.Skip(3));
                    var created = ImportApp(words[1], new ImportConfigurationModel
                    {
                        WorkspaceId = new[] { words[2] },
                        AppConfig = new AppConfig { AppName = name, PrototypeName = name },
                        Resolve = ImportConflictResolveType.Rewrite
                    });
                    Console.WriteLine("imported " + created.Container);
                    break;
                case "update-app":
                    // The mode is checked before the file is opened; with no fourth word the
                    // import uses Rewrite.
                    if (words.Length > 3 && !Resolves.ContainsKey(words[3]))
                        throw new ArgumentException("unknown way to resolve a conflict: " + words[3] + " (abort, rewrite or keep)");
                    var updated = ImportApp(words[1], new ImportConfigurationModel
                    {
                        AppConfig = new AppConfig { Container = words[2] },
                        Resolve = words.Length > 3 ? Resolves[words[3]] : ImportConflictResolveType.Rewrite
                    });
                    Console.WriteLine("updated " + updated.Container);
                    break;
                case "export-app":
                    using (var context = Platform.CreateQueryContext(RequestContext.RequestOptions.Default))
                    {
                        var app = words[1].ToQName();
                        // The application's prototype id is read from the model and passed to the
                        // export together with the application.
                        var prototype = context.Model.GetFact(app, Names.Container.PrototypeId);
                        File.WriteAllBytes(words[2], AppTransferManager.ExportApp(context, app, prototype));
                    }
                    Console.WriteLine("exported " + words[1] + " to " + words[2]);
                    break;
                case "export-system":
                    File.WriteAllBytes(words[1], SystemTransferManager.Export());
                    Console.WriteLine("exported the system to " + words[1]);
                    break;
                case "import-system":
                    ImportSystem(words[1]);
                    break;
            }
        }

        private static void ListApps()
        {
            using (var context = Platform.CreateQueryContext(RequestContext.RequestOptions.Default))
            {
                // Ids are read as strings from each container entry, and the list is materialised
                // so its Count can be checked after printing.
                var apps = Platform.ContainerManager.ListAvailableContainers(context).Select(x => ((string)x["id"]).ToQName()).ToList();
                foreach (var app in apps)
                    Console.WriteLine(string.Join("\t", app, context.GetInstanceName(app), context.GetUId(app), PrototypeHelper.GetKind(context, app)));
                if (apps.Count == 0)
                    Console.WriteLine("no applications");
            }
        }

        private static AppConfig ImportApp(string file, ImportConfigurationModel configuration)
        {
            // Turns on every import part, overwriting any Settings the caller set.
            configuration.Settings = new ImportConfigurationSettingsModel
            {
                ImportEmailNotification = true, ImportProperties = true, ImportForm = true, ImportSecurity = true, ImportLists = true,
                ImportDashboards = true, ImportExportTemplates = true, ImportWorkflow = true, ImportEventTriggers = true
            };
            using (var stream = File.OpenRead(file))
                return AppTransferManager.ImportApp(configuration, stream);
        }

        private static void ImportSystem(string file)
        {
            List<ImportError> errors;
            // ToList enumerates the import result while the file stream is still open.
            using (var stream = File.OpenRead(file))
                errors = SystemTransferManager.Import(stream, new SystemImportConfiguration
                {
                    ImportWorkspaces = true, ImportApplications = true, ImportCustomizationSettings = true,
                    ImportGlobalSettings = true, ImportRequestorPagesSettings = true, ImportEmailChannelsSettings = true
                }).ToList();
            foreach (var error in errors)
                Console.WriteLine("error: " + error.Type + " " + error.TransferedObject?.Name + " (" + error.TransferedObject?.PersistentId + "): " + error.ErrorMessage);
            Console.WriteLine(errors.Count == 0 ? "imported the system, no errors" : errors.Count + " errors, nothing imported");
        }
    }
}
