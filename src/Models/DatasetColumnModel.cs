/*
 * Describes one dataset column for transfer: id, name, data type, and flags for sorting, grouping,
 * calculation and multiple values.
 */
namespace Calbetro.Tracker.Transfer
{
    public class DatasetColumnModel
    {
        public string Id { get; set; }

        public string DataType { get; set; }

        public string Name { get; set; }

        public bool CanSort { get; set; }

        public bool CanGroup { get; set; }

        public bool IsCalculated { get; set; }

        public bool IsMultivalue { get; set; }
    }
}
