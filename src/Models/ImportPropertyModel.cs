/*
 * Carries one property definition for import: identity and description, attributes, variants as
 * free-form dictionaries, the prototypes using it, an expression, type and data format, its
 * instance type, and creation tips.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class ImportPropertyModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public List<string> PropertyAttributes { get; set; }

        public List<Dictionary<string, object>> Variants { get; set; }

        public List<string> PropertyPrototypes { get; set; }

        public string Expression { get; set; }

        public string Type { get; set; }

        public string DataFormat { get; set; }

        public TransferInstance InstanceType { get; set; }

        public string TipForSourceCreation { get; set; }

        public string TipForTargetCreation { get; set; }
    }
}
