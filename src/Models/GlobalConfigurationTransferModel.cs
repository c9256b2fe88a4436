/*
 * Four on/off switches carried through transfer: history merge, notification merge, synchronous
 * web service calls and tracing.
 */
namespace Calbetro.Tracker.Transfer
{
    public class GlobalConfigurationTransferModel
    {
        public bool EnableHistoryMerge { get; set; }

        public bool EnableNotificationMerge { get; set; }

        public bool EnableSyncInvokeWebServiceCall { get; set; }

        public bool EnableTracing { get; set; }
    }
}
