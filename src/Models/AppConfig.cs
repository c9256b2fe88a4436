/*
 * Plain settings object naming an application and its prototype, holding the container, prototype
 * kind, version and the qualified names of the prototype and instances.
 */
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;

namespace Calbetro.Tracker.Transfer
{
    public class AppConfig
    {
        public string AppName { get; set; }

        public string PrototypeName { get; set; }

        public string Container { get; set; }

        public PrototypeKind PrototypeType { get; set; }

        public string Version { get; set; }

        public QName PrototypeId { get; set; }

        public QName InstanceId { get; set; }

        public QName PrototypeInstanceId { get; set; }
    }
}
