// Stand-in for the Calbetro platform (not its code): JSON, files, log and names of instances.
using System;
using System.IO;
using Calbetro.Logics;
using Calbetro.Platform.Core;
using Newtonsoft.Json;

namespace Calbetro.Platform.Infrastructure
{
    /// <summary>
    /// The platform's JSON: Newtonsoft.Json with one shared settings object.
    /// </summary>
    public static class ClientJsonSerializer
    {
        public static JsonSerializerSettings JsonFormatterSettings { get; private set; } = new JsonSerializerSettings();

        public static JsonSerializerSettings GetSerializerSettings()
        {
            return JsonFormatterSettings;
        }

        public static void SetSerializerSettings(JsonSerializerSettings settings)
        {
            JsonFormatterSettings = settings;
        }

        /// <summary>
        /// Writes one value and flushes, so that what was written lands where the stream is now.
        /// </summary>
        public static void WriteJson(this TextWriter writer, object value)
        {
            JsonSerializer.Create(JsonFormatterSettings).Serialize(writer, value);
            writer.Flush();
        }

        public static T ToObject<T>(this Stream stream)
        {
            using (var reader = new StreamReader(stream, leaveOpen: true))
            using (var json = new JsonTextReader(reader))
            {
                return JsonSerializer.Create(JsonFormatterSettings).Deserialize<T>(json);
            }
        }
    }

    public static class WebConfiguration
    {
        private static string _uploadDir = Environment.GetEnvironmentVariable("CALBETRO_UPLOAD_DIR")
                                           ?? Path.Combine(Path.GetTempPath(), "calbetro-upload");

        /// <summary>
        /// The folder of uploaded files (setting CALBETRO_UPLOAD_DIR; by default under the temporary folder).
        /// </summary>
        public static string UploadDir
        {
            get
            {
                Directory.CreateDirectory(_uploadDir);
                return _uploadDir;
            }
            set { _uploadDir = value; }
        }
    }

    public class Log
    {
        public static Log Instance { get; } = new Log();

        public void Warn(string message, Exception exception)
        {
            Console.Error.WriteLine("WARN " + message + ": " + exception);
        }
    }

    public static class Serializer
    {
        public static string GetInstanceName(RequestContext context, QName id)
        {
            return context.GetInstanceName(id);
        }

        public static string GetInstanceName(RequestContext context, string id)
        {
            return context.GetInstanceName(id.ToQName());
        }
    }
}
