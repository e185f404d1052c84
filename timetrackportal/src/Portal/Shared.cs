using System.Globalization;
using log4net;
using time.track.resources.Resources.Localization;

namespace time.track_portal
{
    public static class Shared
    {
        public static readonly ILog Log = LogManager.GetLogger("time.track_portal");

        /// <summary>The Resx string for a language code such as "PT", "EN", "FR" or "ES".</summary>
        public static string Rm_GetString(string name, string language) =>
            Resx.ResourceManager.GetString(name, CultureInfo.GetCultureInfo(language.ToLowerInvariant()));
    }
}
