// Stand-in for the Calbetro platform (not its code): the fact store, request contexts (transactions) and exceptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Platform.Infrastructure;
using Calbetro.Texts.Text.Cmw.CsharpExport.Exceptions.Platform;
using Newtonsoft.Json;

namespace Calbetro.Platform.Core
{
    /// <summary>
    /// All that the platform stores: facts, records (JSON) and streams.
    /// </summary>
    internal class PlatformData
    {
        public List<Statement> Facts = new List<Statement>();
        public Dictionary<string, string> Records = new Dictionary<string, string>();
        public Dictionary<string, byte[]> Streams = new Dictionary<string, byte[]>();
        public int LastId;

        public PlatformData Copy()
        {
            return new PlatformData
            {
                Facts = new List<Statement>(Facts),
                Records = new Dictionary<string, string>(Records),
                Streams = new Dictionary<string, byte[]>(Streams),
                LastId = LastId
            };
        }
    }

    /// <summary>
    /// The facts (subject, predicate, object) of a context's data.
    /// </summary>
    public class FactStore
    {
        private readonly PlatformData _data;

        internal FactStore(PlatformData data)
        {
            _data = data;
        }

        public QName GetFact(QName subject, QName predicate)
        {
            return GetFacts(subject, predicate).FirstOrDefault();
        }

        public T GetFact<T>(QName subject, QName predicate)
        {
            var value = GetFact(subject, predicate);
            return value == null ? default(T) : value.GetValue<T>();
        }

        public QName GetAxiom(QName subject, QName predicate)
        {
            return GetFact(subject, predicate);
        }

        public IEnumerable<QName> GetFacts(QName subject, QName predicate)
        {
            return _data.Facts.Where(f => Equals(f.Subject, subject) && Equals(f.Predicate, predicate)).Select(f => f.Object).ToList();
        }

        public IEnumerable<QName> GetSubjects(QName predicate, QName @object)
        {
            return _data.Facts.Where(f => Equals(f.Predicate, predicate) && Equals(f.Object, @object)).Select(f => f.Subject).ToList();
        }

        public bool HasFact(QName subject, QName predicate, QName @object)
        {
            return _data.Facts.Any(f => Equals(f.Subject, subject) && Equals(f.Predicate, predicate) && Equals(f.Object, @object));
        }

        public IEnumerable<Statement> GetStatementsForPredicate(QName predicate)
        {
            return _data.Facts.Where(f => Equals(f.Predicate, predicate)).ToList();
        }

        public void ReplaceFactObject(QName subject, QName predicate, QName @object)
        {
            Set(subject, predicate, @object);
        }

        public MemoryStream GetStreamSimple(QName subject, QName predicate)
        {
            return new MemoryStream(_data.Streams.TryGetValue(StreamKey(subject, predicate), out var content) ? content : new byte[0]);
        }

        internal bool HasStream(QName subject, QName predicate)
        {
            return _data.Streams.ContainsKey(StreamKey(subject, predicate));
        }

        /// <summary>
        /// Takes the stream's bytes from the uploaded file; keeps what there was when there is no such file.
        /// </summary>
        internal void SetStreamFromUpload(QName subject, QName predicate, string fileId)
        {
            var path = Path.Combine(WebConfiguration.UploadDir, fileId ?? string.Empty);
            if (fileId != null && File.Exists(path))
                _data.Streams[StreamKey(subject, predicate)] = File.ReadAllBytes(path);
        }

        internal bool Exists(QName subject)
        {
            return _data.Facts.Any(f => Equals(f.Subject, subject)) || _data.Records.ContainsKey(subject.LocalName);
        }

        internal void Add(QName subject, QName predicate, QName @object)
        {
            if (subject != null && @object != null)
                _data.Facts.Add(new Statement(subject, predicate, @object));
        }

        internal void Set(QName subject, QName predicate, QName @object)
        {
            _data.Facts.RemoveAll(f => Equals(f.Subject, subject) && Equals(f.Predicate, predicate));
            Add(subject, predicate, @object);
        }

        internal void Remove(QName subject, QName predicate, QName @object)
        {
            _data.Facts.RemoveAll(f => Equals(f.Subject, subject) && Equals(f.Predicate, predicate) && Equals(f.Object, @object));
        }

        internal void Delete(QName subject)
        {
            _data.Facts.RemoveAll(f => Equals(f.Subject, subject));
            _data.Records.Remove(subject.LocalName);
        }

        private static string StreamKey(QName subject, QName predicate)
        {
            return subject + "|" + predicate;
        }
    }

    /// <summary>
    /// A request to the platform. Each context works on its own copy of the platform's data;
    /// <see cref="Commit"/> makes that copy the platform's.
    /// </summary>
    public class RequestContext : IDisposable
    {
        private static readonly QName NamePredicate = new QName("cmw.name");
        private readonly PlatformData _data;

        internal RequestContext(PlatformData data)
        {
            _data = data;
            Model = new FactStore(data);
        }

        public class RequestOptions
        {
            public static readonly RequestOptions Default = new RequestOptions();
        }

        public FactStore Model { get; }

        public FactStore Axioms => Model;

        public InstanceEditor InstanceEditor { get; } = new InstanceEditor();

        public TransferContext TransferContext { get; set; }

        public void Commit()
        {
            Application.Instance.Data = _data.Copy();
        }

        public void Dispose()
        {
        }

        public string GetUId(QName id)
        {
            return Model.GetFact(id, Names.Common.Uid).ToClientString();
        }

        public string GetInstanceName(QName id)
        {
            return Model.GetFact(id, NamePredicate).ToClientString();
        }

        public IEnumerable<QName> GetSubjectsByUidRaw(string uid)
        {
            return Model.GetSubjects(Names.Common.Uid, Literals.CreateLiteral(uid));
        }

        public QName GetSubjectByUidRaw(string uid)
        {
            return GetSubjectsByUidRaw(uid).FirstOrDefault();
        }

        public QName GetSubjectByUid(QName type, string uid)
        {
            return GetSubjectsByUidRaw(uid).FirstOrDefault(x => Model.HasFact(x, Logics.Names.Common.A, type))
                   ?? throw new ObjectNotFoundException(uid);
        }

        internal QName NewId(string prefix)
        {
            QName id;
            do id = new QName(prefix + "." + ++_data.LastId);
            while (Model.Exists(id));
            return id;
        }

        internal static string NewUid()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Writes the class (when given), uid (when given) and name of an instance.
        /// </summary>
        internal QName SetInstance(QName id, QName type, string uid, string name)
        {
            if (type != null && !Model.HasFact(id, Logics.Names.Common.A, type))
                Model.Add(id, Logics.Names.Common.A, type);
            if (uid != null)
                Model.Set(id, Names.Common.Uid, Literals.CreateLiteral(uid));
            Model.Set(id, NamePredicate, name == null ? null : Literals.CreateLiteral(name));
            return id;
        }

        internal void Save(QName id, object record, string part = "")
        {
            _data.Records[id.LocalName + part] = JsonConvert.SerializeObject(record);
        }

        internal T Load<T>(QName id, string part = "")
        {
            return id != null && _data.Records.TryGetValue(id.LocalName + part, out var json)
                ? JsonConvert.DeserializeObject<T>(json)
                : default(T);
        }
    }

    /// <summary>
    /// What an import knows while it runs: the map of users, the properties it brings and the ids that objects got here.
    /// </summary>
    public class TransferContext
    {
        public TransferContext(Dictionary<string, string> usersMap, HashSet<string> transferedProperties,
            Dictionary<QName, QName> workflowTransitionsIdsMap, Dictionary<string, HashSet<QName>> persistentIdsMap)
        {
            UsersMap = usersMap;
            TransferedProperties = transferedProperties;
            WorkflowTransitionsIdsMap = workflowTransitionsIdsMap;
            PersistentIdsMap = persistentIdsMap;
        }

        public Dictionary<string, string> UsersMap { get; }

        public HashSet<string> TransferedProperties { get; }

        public Dictionary<QName, QName> WorkflowTransitionsIdsMap { get; }

        public Dictionary<QName, QName> WorkflowEventsIdsMap { get; } = new Dictionary<QName, QName>();

        public Dictionary<QName, QName> ExportTemplateIdsMap { get; } = new Dictionary<QName, QName>();

        public Dictionary<string, HashSet<QName>> PersistentIdsMap { get; }
    }

    public class InstanceEditor
    {
        public QName CreateSystem(RequestContext context, QName id, QName type, IDictionary<string, object> data)
        {
            var newId = context.SetInstance(id ?? context.NewId("object"), type, null, data.GetValueOrDefault<string>("name"));
            context.Save(newId, data);
            return newId;
        }
    }

    public class ObjectNotFoundException : PlatformException
    {
        public ObjectNotFoundException(string id) : base(string.Format(CoreResources.ObjectNotFound, id))
        {
        }
    }
}

namespace Calbetro.Platform
{
    public class PlatformException : Exception
    {
        public PlatformException(string message) : base(message)
        {
        }
    }

    public class PropertyWithThisIdAlreadyExists : PlatformException
    {
        public PropertyWithThisIdAlreadyExists(string id) : base(string.Format(CoreResources.PropertyWithThisIdAlreadyExists, id))
        {
        }
    }

    public class ObjectWithThisIdAlreadyExists : PlatformException
    {
        public ObjectWithThisIdAlreadyExists(object id) : base(string.Format(CoreResources.ObjectWithThisIdAlreadyExists, id))
        {
        }
    }
}

namespace Calbetro.Texts.Text.Cmw.CsharpExport.Exceptions.Platform
{
    public static class CoreResources
    {
        public static string WrongImportApplicationType => "The archive holds an application of another type than the application it is imported into.";
        public static string PropertyWithThisIdAlreadyExists => "A property with the id {0} already exists.";
        public static string ObjectWithThisIdAlreadyExists => "An object with the id {0} already exists.";
        public static string ObjectNotFound => "The object {0} was not found.";
    }
}
