// Stand-in for the licence service. It always refuses: no licence is ever issued, whatever the
// machine, setting or date, so every page that needs a licence refuses.
namespace time.track.licence
{
    /// <summary>A licence as the service would issue it.</summary>
    public class Licence
    {
        public bool ModuleExportation { get; set; }
        public bool Cloud { get; set; }
    }

    public static class LicenceService
    {
        /// <summary>The application's licence: always null, the service refuses.</summary>
        public static Licence GetLicence() => null;
    }
}
