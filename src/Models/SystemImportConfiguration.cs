namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// These are switches for which sections to import. All default to false, so a newly
    /// constructed configuration imports nothing.
    /// </summary>
    public class SystemImportConfiguration
    {
        public bool ImportWorkspaces { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to import applications
        /// </summary>
        public bool ImportApplications { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to import customization settings
        /// </summary>
        public bool ImportCustomizationSettings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to import global settings
        /// </summary>
        public bool ImportGlobalSettings { get; set; }

        public bool ImportRequestorPagesSettings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to import email channels
        /// </summary>
        public bool ImportEmailChannelsSettings { get; set; }
    }
}
