/*
 * Packs an exported application into a zip archive and maps prototype kinds to container template
 * names. CreateApplicationZipStructure opens one zip entry per section, serializes that section as
 * JSON through the supplied writer, then copies raw stream bytes into a Streams folder;
 * GetContainerTypePredicate is a standalone lookup.
 */
using System.Collections.Generic;
using System.IO;
using Calbetro.Logics;
using Calbetro.Platform.Core;
using Calbetro.Platform.Core.Names;
using Calbetro.Platform.DomainModel;
using Calbetro.Platform.Infrastructure;
using Calbetro.Tracker.Core;
using Ionic.Zip;

namespace Calbetro.Tracker.Transfer
{
    public static class TransferHelper
    {
        /// <summary>
        /// Fixed entry names inside the archive, each combined with the path prefix when written.
        /// </summary>
        public const string ConfigFilePath = "ExportConfig.json";
        public const string EmailNotificationConfigFilePath = "EmailNotification.json";
        public const string ExportTemplatesFilePath = "ExportTemplates.json";
        public const string WorflowConfigFilePath = "Workflow.json";
        public const string FormFilePath = "Form.json";
        public const string SecurityFilePath = "Security.json";
        public const string PropertiesFilePath = "Properties.json";
        public const string ListFilePath = "Lists.json";
        public const string EventTriggersFilePath = "EventTriggers.json";
        public const string UsersFilePath = "Users.json";

        /// <summary>
        /// JSON reaches the entries only if writer writes into zip: each PutNextEntry starts a new
        /// entry and whatever is written after it lands there, so every section must be written
        /// right after its own PutNextEntry. pathPrefix places every entry under one folder.
        /// </summary>
        public static void CreateApplicationZipStructure(StreamWriter writer, ZipOutputStream zip, string pathPrefix, SystemApplicationExport config, List<TransferUserModel> accountsList = null)
        {
            // Users.json is written only when a list is passed: an empty list still yields an
            // entry, while null skips it.
            if (accountsList != null)
            {
                zip.PutNextEntry(Path.Combine(pathPrefix, UsersFilePath));
                ClientJsonSerializer.WriteJson(writer, accountsList);
            }

            zip.PutNextEntry(Path.Combine(pathPrefix, ConfigFilePath));
            ClientJsonSerializer.WriteJson(writer, config.Config);

            zip.PutNextEntry(Path.Combine(pathPrefix, EmailNotificationConfigFilePath));
            ClientJsonSerializer.WriteJson(writer, config.EmailNotifications);

            zip.PutNextEntry(Path.Combine(pathPrefix, ExportTemplatesFilePath));
            ClientJsonSerializer.WriteJson(writer, config.ExportTemplates);

            zip.PutNextEntry(Path.Combine(pathPrefix, WorflowConfigFilePath));
            ClientJsonSerializer.WriteJson(writer, config.Workflow);

            zip.PutNextEntry(Path.Combine(pathPrefix, FormFilePath));
            ClientJsonSerializer.WriteJson(writer, config.Form);

            zip.PutNextEntry(Path.Combine(pathPrefix, SecurityFilePath));
            ClientJsonSerializer.WriteJson(writer, config.SecurityRoles);

            zip.PutNextEntry(Path.Combine(pathPrefix, PropertiesFilePath));
            ClientJsonSerializer.WriteJson(writer, config.Properties);

            zip.PutNextEntry(Path.Combine(pathPrefix, ListFilePath));
            ClientJsonSerializer.WriteJson(writer, config.Lists);

            zip.PutNextEntry(Path.Combine(pathPrefix, EventTriggersFilePath));
            ClientJsonSerializer.WriteJson(writer, config.EventTriggers);

            // The trailing slash makes this a folder entry, and stream entries are nested beneath
            // it.
            var streamsPath = Path.Combine(pathPrefix, "Streams/");
            zip.PutNextEntry(streamsPath);
            foreach (var stream in config.Streams)
            {
                // Each key becomes the entry name under Streams, and the whole byte array becomes
                // its content.
                zip.PutNextEntry(Path.Combine(streamsPath, stream.Key));
                // Bytes go directly to zip rather than through writer.
                zip.Write(stream.Value, 0, stream.Value.Length);
            }
        }

        /// <summary>
        /// Registers, Tasks and Tracker each have their own template; every other kind falls back
        /// to Container.Template.
        /// </summary>
        public static QName GetContainerTypePredicate(PrototypeKind prototypeKind)
        {
            switch (prototypeKind)
            {
                case PrototypeKind.Registers:
                    return Library.LibraryTemplate;
                case PrototypeKind.Tasks:
                    return Task.TaskContainerTemplate;
                case PrototypeKind.Tracker:
                    return Calbetro.Tracker.Core.Names.Tracker.TrackerTemplate;
            }
            return Container.Template;
        }

    }
}
