/*
 * Defines the exceptions raised when importing or transferring applications. Each concrete type
 * derives from the abstract TransferException, which passes its message to PlatformException. The
 * message comes from resource text, and some types add a uid and name to it.
 */
using System;
using Calbetro.Texts.Text.Cmw.CsharpExport.Exceptions.Platform;
using Calbetro.Texts.Text.Cmw.Tracker.Exceptions;

namespace Calbetro.Tracker.Transfer
{
    [Serializable]
    public abstract class TransferException : Platform.PlatformException
    {
        /// <summary>
        /// Protected, so only derived types can build it. The message goes unchanged to
        /// PlatformException.
        /// </summary>
        protected TransferException(string message):base(message)
        {
            
        }
    }

    [Serializable]
    public class WrongImportApplicationTypeException : TransferException
    {
        public WrongImportApplicationTypeException() : base(CoreResources.WrongImportApplicationType)
        {
        }
    }

    public class ApplicationWithThisUIdNotFoundException : TransferException
    {
        /// <summary>
        /// The uid is appended straight after the resource text, with no separator added here.
        /// </summary>
        public ApplicationWithThisUIdNotFoundException(string uid) : base(TransferResources.ApplicationWithThisUIdNotFoundException+uid)
        {
        }
    }

    public class ApplicationTransferDataMissingException : TransferException
    {
        /// <summary>
        /// The format arguments put name at index 0 and uid at index 1, so the resource text
        /// decides their order.
        /// </summary>
        public ApplicationTransferDataMissingException(string uid, string name) : base(string.Format(TransferResources.ApplicationTransferDataMissingException, name, uid))
        {
        }
    }

    public class WrongImportFileFormatException : TransferException
    {
        public WrongImportFileFormatException() : base(TransferResources.WrongImportFileFormatException)
        {
        }
    }

    public class WrongTransferConfigException : TransferException
    {
        /// <summary>
        /// Uses the same argument order as above but with the config-object-type resource text.
        /// </summary>
        public WrongTransferConfigException(string uid, string name) : base(string.Format(TransferResources.WrongConfigObjectTypeException, name, uid))
        {
        }
    }
}
