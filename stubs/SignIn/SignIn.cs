// Stand-in for the portal's sign-in: it signs in the user named in Web.config (appSettings
// "SignInUser"), without a password.
using System.Configuration;

namespace time.track.signin
{
    public static class SignIn
    {
        public static string SignedInUser() => ConfigurationManager.AppSettings["SignInUser"];
    }
}
