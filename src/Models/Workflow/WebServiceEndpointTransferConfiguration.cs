using System.Collections.Generic;

namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Web service endpoint serialization model
    /// </summary>
    public class WebServiceEndpointTransferConfiguration : WebServiceEndpointTransfer
    {
        /// <summary>
        /// Headers starts as an empty dictionary so callers can add entries without a null check.
        /// Assigning null through the setter still leaves it null.
        /// </summary>
        public WebServiceEndpointTransferConfiguration()
        {
            Headers = new Dictionary<string, string>();
        }

        /// <summary>
        /// Unlike Headers, HeadersInvolvedInHashComputing has no initializer and stays null unless
        /// set.
        /// </summary>
        public AuthenticationModeTransfer AuthenticationMode { get; set; }

        /// <summary>
        /// Header names list that should be involved in computing payload hash
        /// for HMAC Authorization only.
        /// </summary>
        public List<string> HeadersInvolvedInHashComputing { get; set; }

        /// <summary>
        /// Gets and sets the name of an additional HTTP header that carries the character string 
        /// attained of the cryptographic signature calculation that was returned by HMAC Authorization.
        /// If this property value is null, then Authorization header will be used for this purpose.
        /// </summary>
        public string AuthenticationHeaderName { get; set; }

        /// <summary>
        /// HTTP header schema, applicable for HMAC authentication mode only.
        /// </summary>
        public string HMacAuthorizationScheme { get; set; }

        /// <summary>
        /// Additional headers to be included to each Http request.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
    }
}
