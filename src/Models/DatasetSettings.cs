/*
 * Holds a dataset definition for transfer: identity, columns, visibility and sharing, the
 * container and the source containers or prototypes it reads from, and its query, filter, grouping
 * and sorting settings, with no behaviour of its own.
 */
using System.Collections.Generic;
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;

namespace Calbetro.Tracker.Transfer
{
    public class DatasetSettings
    {
        public QName Id { get; set; }

        public string Uid { get; set; }

        public string Name { get; set; }

        public List<ColumnSettings> Columns { get; set; }

        public string Description { get; set; }

        public bool IsPublic { get; set; }

        public bool IsSystem { get; set; }

        public List<QName> SharedWith { get; set; }

        public QName IdentifierColumn { get; set; }

        public TransferInstance Container { get; set; }

        public List<TransferInstance> SourceContainers { get; set; }

        public List<TransferInstance> SourcePrototypes { get; set; }

        /// <summary>
        /// A free filter expression and a list of filter settings are both carried; nothing here
        /// chooses between them.
        /// </summary>
        public string FilterExpression { get; set; }

        public QName Query { get; set; }

        public List<GroupingSettings> Grouping { get; set; }

        public List<SortingSettings> Sorting { get; set; }

        public List<FilterSettings> Filters { get; set; }
    }
}
