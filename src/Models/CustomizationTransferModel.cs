/*
 * Carries branding for transfer: company name, link and title, an enabled flag, and the file ids
 * of the logo, small logo and favicon.
 */
namespace Calbetro.Tracker.Transfer
{
    public class CustomizationTransferModel
    {
        public string CompanyName { get; set; }

        public string CompanyUrl { get; set; }

        public string CompanyTitle { get; set; }

        public bool IsEnabled { get; set; }

        public string LogoFileId { get; set; }

        public string SmallLogoFileId { get; set; }

        public string FaviconFileId { get; set; }
    }
}
