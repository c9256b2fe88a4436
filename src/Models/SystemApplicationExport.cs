/*
 * Export variant of the base application config that adds binary streams keyed by name.
 */
using System.Collections.Generic;
using Calbetro.Platform.DomainModel;
using Calbetro.Tracker.Core;

namespace Calbetro.Tracker.Transfer
{
    public class SystemApplicationExport : BaseApplicationTransferConfig
    {
        public Dictionary<string, byte[]> Streams { get; set; }
    }
}
