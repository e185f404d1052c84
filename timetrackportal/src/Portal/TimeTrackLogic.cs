using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using time.track.licence;
using time.track.logic;

namespace time.track_portal
{
    /// <summary>
    /// What one session of the portal works with: the signed-in user's logic, the application's
    /// licence and the site's folders.
    /// </summary>
    public class TimeTrackLogic
    {
        // Asked once of the licence service for the whole application.
        private static Licence applicationLicence = LicenceService.GetLicence();

        public TimeTrackLogic(string connectionString, string userLogin)
        {
            Logic = new Logic(connectionString, userLogin);
        }

        public Logic Logic { get; }

        public Licence fLicence => applicationLicence;

        /// <summary>A cloud install is a kind of licence: without a licence there is no cloud.</summary>
        public bool IsCloud() => fLicence?.Cloud == true;

        public string DownloadsPath => SiteFolder("DownloadsFolder");
        public string DownloadsUrl => SiteFolderUrl("DownloadsFolder");
        public string ExcelPath => SiteFolder("ExcelFolder");
        public string ExcelUrl => SiteFolderUrl("ExcelFolder");

        private static string SiteFolder(string setting) =>
            Directory.CreateDirectory(HostingEnvironment.MapPath("~/" + ConfigurationManager.AppSettings[setting])).FullName;

        private static string SiteFolderUrl(string setting) =>
            VirtualPathUtility.ToAbsolute("~/" + ConfigurationManager.AppSettings[setting] + "/");
    }
}
