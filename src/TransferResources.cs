namespace Calbetro.Texts.Text.Cmw.Tracker.Exceptions
{
    /// <summary>
    /// Texts of the transfer module.
    /// </summary>
    public static class TransferResources
    {
        /// <summary>
        /// This text has no placeholder. The uid is appended after it, which is why it ends with a
        /// space.
        /// </summary>
        public static string ApplicationWithThisUIdNotFoundException => "No application has the uid ";

        /// <summary>{0}: the application's name, {1}: its uid.</summary>
        public static string ApplicationTransferDataMissingException => "The archive lacks transfer data of the application \"{0}\" ({1}).";

        /// <summary>{0}: the application's name, {1}: its uid.</summary>
        public static string WrongConfigObjectTypeException => "The transfer configuration of the application \"{0}\" ({1}) is of a wrong type.";

        public static string WrongImportFileFormatException => "The file is not a transfer archive (zip).";

        public static string ServerError => "Server error; the platform's log tells more.";
    }
}
