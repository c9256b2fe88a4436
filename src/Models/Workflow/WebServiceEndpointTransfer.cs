namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Базовая модель HTTP endpoint
    /// </summary>
    public class WebServiceEndpointTransfer
    {
        /// <summary>
        /// Id and Uid are unrelated strings here. The numeric settings default to 0 when omitted,
        /// and this type enforces no positive range on the timeouts or the repeat count.
        /// </summary>
        public string Id { get; set; }
        public string Uid { get; set; }

        /// <summary>
        /// Gets and sets server service name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets and sets server service url address.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets and sets HTTP request timeout in seconds.
        /// </summary>
        public int RequestTimeout { get; set; }

        /// <summary>
        /// Gets and sets the number of attempts to send Web A http request.
        /// </summary>
        public int RepeatCount { get; set; }

        /// <summary>
        /// Gets and sets the delay between attempts to send a Web A http request. 
        /// The timeout is determined in seconds.
        /// </summary>
        public int RepeatTimeout { get; set; }
    }
}
