/*
 * Describes export templates for transfer: each template has its identity, file and stream
 * references, an expression, format and name, plus attached actors, each with an id, name and
 * actor type.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferActorModel
    {
        public TransferInstance Id { get; set; }

        public string Name { get; set; }

        public ActorTypes Type { get; set; }
    }

    public class TransferExportTemplateModel
    {
        public TransferInstance Id { get; set; }

        public string Fid { get; set; }

        public string FileName { get; set; }

        public string HttpUri { get; set; }

        public string StreamId { get; set; }

        public string Expression { get; set; }

        public string ExportFormat { get; set; }

        public string Name { get; set; }

        public IEnumerable<TransferActorModel> Actors { get; set; }
    }
}
