/*
 * Lets a test drive the built site's pages in process. A test in another application domain holds
 * a proxy to SiteHost, sets the licence through reflection, then calls Process for each page.
 * Process wraps the page, query, cookie and form in a Request, hands it to the ASP.NET runtime and
 * blocks until EndOfRequest signals Done. While the runtime writes the response headers, Request
 * keeps the session cookie, so the test can send it back on its next call and stay in one session.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using time.track.licence;
using time.track_portal;

namespace timetrack.tests.Web
{
    /// <summary>Runs inside the site's own application domain and serves the built site's pages.</summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy held by the calling
        /// domain stays usable however long the tests run.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>Sets the application's licence, the state that TimeTrackLogic.fLicence is taken from.</summary>
        public void SetApplicationLicence(bool moduleExportation)
        {
            // The private static field is found by name; if it is renamed, GetField returns null
            // and SetValue throws NullReferenceException. Passing false stores null rather than a
            // licence with the flag off.
            typeof(TimeTrackLogic).GetField("applicationLicence", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, moduleExportation ? new Licence { ModuleExportation = true } : null);
        }

        /// <summary>Returns the page's HTML and the session cookie it set, if any.</summary>
        public string[] Process(string page, string query, string cookie, string form)
        {
            var output = new StringWriter();
            // A null form makes a bodiless GET; any other form, even an empty one, is sent as
            // UTF-8 bytes and makes a POST.
            var request = new Request(page, query, output, cookie, form == null ? null : Encoding.UTF8.GetBytes(form));
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest can return before the page finishes, so the output is read only after
            // Done is set; after 60 seconds it is read anyway, with whatever was written so far.
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            // The second element is null when the page set no session cookie.
            return new[] { output.ToString(), request.SessionCookie };
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string _page, _cookie;
            private readonly byte[] _body;

            public Request(string page, string query, TextWriter output, string cookie, byte[] body) : base(page, query, output)
            {
                _page = page;
                _cookie = cookie;
                _body = body;
            }

            /// <summary>
            /// The page is taken as relative to the site root, so "a.aspx" becomes "/a.aspx"; with
            /// an empty path info the whole path is the file path.
            /// </summary>
            public override string GetUriPath() => "/" + _page;
            public override string GetFilePath() => "/" + _page;
            public override string GetPathInfo() => string.Empty;
            public override string GetFilePathTranslated() => Path.Combine(HttpRuntime.AppDomainAppPath, _page);

            public ManualResetEvent Done { get; } = new ManualResetEvent(false);
            public string SessionCookie { get; private set; }

            public override string GetHttpVerbName() => _body == null ? "GET" : "POST";

            public override string GetKnownRequestHeader(int index)
            {
                // The cookie header is passed through as given, typically the pair returned by an
                // earlier call.
                if (index == HeaderCookie) return _cookie;
                if (index == HeaderContentType && _body != null) return "application/x-www-form-urlencoded";
                // Content-Length is the byte count, so the form "a=1&b=2" gives "7".
                if (index == HeaderContentLength && _body != null) return _body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody() => _body;
            public override int GetPreloadedEntityBodyLength() => _body?.Length ?? 0;
            public override int GetTotalEntityBodyLength() => _body?.Length ?? 0;
            /// <summary>
            /// The whole body is preloaded, so ReadEntityBody never has more bytes to deliver.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Set-Cookie can arrive as a known or as an unknown header, so both overrides feed
                // KeepSessionCookie.
                if (index == HeaderSetCookie) KeepSessionCookie(value);
                base.SendKnownResponseHeader(index, value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) KeepSessionCookie(value);
                base.SendUnknownResponseHeader(name, value);
            }

            private void KeepSessionCookie(string value)
            {
                // Only the name=value pair is kept: "ASP.NET_SessionId=abc; path=/; HttpOnly"
                // gives "ASP.NET_SessionId=abc". Other cookies are ignored, and a later session
                // cookie replaces an earlier one.
                if (value.StartsWith("ASP.NET_SessionId=", StringComparison.Ordinal))
                    SessionCookie = value.Split(';')[0];
            }

            public override void EndOfRequest()
            {
                // The base runs first so that the response is complete before Done wakes the
                // waiting Process call.
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}
