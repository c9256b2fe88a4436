/*
 * Shapes an event trigger for transfer: a trigger has ids, a name, an order, an origin and an
 * event type, the prototype it listens on, a list of activities and optional email settings.
 */
using System.Collections.Generic;
using Calbetro.Logics;
using Calbetro.Platform.DomainModel;

namespace Calbetro.Tracker.Transfer
{
    public class BaseTransferActivity
    {
        public TransferInstance Id { get; set; }

        public string Name { get; set; }
				
        /// <summary>
        /// Decimal, so values such as 1.5 can fall between 1 and 2.
        /// </summary>
        public decimal Order { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays distinct from false; the same holds for IsSafe.
        /// </summary>
        public bool? IsAsync { get; set; }

        public bool? IsSafe { get; set; }

        public TransferActivityType ActivityType { get; set; }

        public TransferInstance SourcePrototype { get; set; }

        public TransferInstance TargetPrototype { get; set; }

        public string ConditionExpression { get; set; }
    }

    public class EventTriggerTransferModel
    {
        public string Id { get; set; }

        public string Uid { get; set; }

        public string Name { get; set; }
				
        /// <summary>
        /// Decimal like the activity order, so triggers can be ranked with fractional values.
        /// </summary>
        public decimal Order { get; set; }

        public TransferInstance Origin { get; set; }

        public TransferEventTriggerType EventTriggerType { get; set; }

        public TransferInstance SourcePrototype { get; set; }

        /// <summary>
        /// Each activity carries its own type, source and target prototypes and optional condition
        /// expression.
        /// </summary>
        public List<BaseTransferActivity> Activities { get; set; }

        public TransferTriggerEmailSettings EmailSettings { get; set; }
    }

    public class TransferTriggerEmailSettings
    {
        public TransferInstance ServerEndpoint { get; set; }

        public string ImpersonateAs { get; set; }
    }
}
