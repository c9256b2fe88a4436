/*
 * Serialization shape of a workflow graph, where a root configuration lists events, parallel
 * gateways and transitions, each entry carrying string Id and Uid values. Events bundle a state, a
 * type, layout text, an optional task rule, and their own auto-fill, transition, notification,
 * access, validation and web call settings. Events and transitions hold no object links to each
 * other; they sit side by side under the root.
 */
using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    public class TransferWorkflowConfiguration
    {
        public string Id { get; set; }
        public string Uid { get; set; }
        public List<TransferWorkflowEventConfiguration> Events { get; set; }
        public List<TransferWorkflowParallelGateway> Gateways { get; set; }
        public List<TransferWorkflowTransitionConfiguration> Transitions { get; set; }
    }

    public class TransferWorkflowEventConfiguration
    {
        public string Id { get; set; }
        public string Uid { get; set; }

        public string Name { get; set; }

        public TransferWorkflowState State { get; set; }

        public TransferWorkflowEventType Type { get; set; }

        public string Layout { get; set; }

        public TransferTaskRule TaskRule { get; set; }

        /// <summary>
        /// Упрощенное заалнение данных
        /// </summary>
        public List<TransferTrigger> AutoFillFields { get; set; }

        /// <summary>
        /// One time-based transition rule sits beside a list of conditional ones, and each rule's
        /// Order is an int that defaults to 0.
        /// </summary>
        public TransferTransitionRule TimebasedTransition { get; set; }

        public List<TransferTransitionRule> ConditionalTransitions { get; set; }

        /// <summary>
        /// Пользовательские уведомления
        /// </summary>
        public List<TransferCustomNotification> CustomNotifications { get; set; }

        /// <summary>
        /// Настройки доступов к полям объекта
        /// </summary>
        public List<TransferPropertyAccess> DataAccess { get; set; }

        /// <summary>
        /// Rules applied on input
        /// </summary>
        public List<TransferValidationRule> Validators { get; set; }
        public List<TransferWebServiceCall> WebServiceCalls { get; set; }
    }

    /// <summary>
    /// Shared state record, also used by parallel gateways.
    /// </summary>
    public class TransferWorkflowState
    {
        public string Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
    }
}
