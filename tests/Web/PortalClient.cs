/*
 * Acts as a small browser for the built portal. Each request is processed in-process by a SiteHost
 * that runs in an ASP.NET application domain. The returned HTML is parsed into form fields, tests
 * change those fields, and a click or change event posts all of them back. The session cookie is
 * carried from one response to the next, so a chain of calls on one client is one user session.
 * Fields are found by the part of their name after the last '$', which is the control ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace timetrack.tests.Web
{
    /// <summary>
    /// A browser of one session: gets a page of the built site, fills its form and posts it back.
    /// </summary>
    public class PortalClient
    {
        /// <summary>
        /// Built once per test process. The test assembly is copied into the site's bin so that the
        /// new application domain can load SiteHost, and CreateApplicationHost returns a proxy to
        /// it.
        /// </summary>
        private static readonly Lazy<SiteHost> Host = new Lazy<SiteHost>(() =>
        {
            File.Copy(typeof(SiteHost).Assembly.Location, Path.Combine(SitePath, "bin", "timetrack.tests.dll"), true);
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", SitePath);
        });

        /// <summary>
        /// One form control: Options is set only for selects, and Label is the text just after an
        /// input, which CheckNode uses to find tree nodes.
        /// </summary>
        private class Field
        {
            public string Name, Type, Value, Label;
            public bool On;
            public List<(string Value, bool Selected)> Options;
        }

        /// <summary>
        /// The page and query are kept so that a click or change posts back to the same URL.
        /// </summary>
        private string _cookie, _page, _query;
        private List<Field> _fields = new List<Field>();

        public static string SitePath
        {
            get
            {
                // Walks up from the test binaries to the folder that holds timetrackportal.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "timetrackportal"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "timetrackportal", "site");
            }
        }

        /// <summary>
        /// The licence is set on the one shared host, so it applies to every client.
        /// </summary>
        public static void SetLicence(bool moduleExportation) => Host.Value.SetApplicationLicence(moduleExportation);

        public string Html { get; private set; }

        /// <summary>The text of the master page's alert, or null.</summary>
        public string Alert => Regex.Match(Html, "class=\"alert [^\"]*\">([^<]*)<") is var m && m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;

        /// <summary>The URL the page opens in a new window after creating a file, or null.</summary>
        public string OpenedUrl => Regex.Match(Html, @"window\.open\('([^']*)'") is var m && m.Success ? m.Groups[1].Value : null;

        public PortalClient Get(string page, string query = "")
        {
            _page = page;
            _query = query;
            return Send(null);
        }

        public string Value(string id) => Find(id).Value;

        public bool IsChecked(string id) => Find(id).On;

        /// <summary>
        /// Matches only on the "$" suffix, so a bare name such as __EVENTTARGET is not found here.
        /// </summary>
        public bool Has(string id) => _fields.Any(x => x.Name.EndsWith("$" + id));

        public List<(string Value, bool Selected)> Options(string id) => Find(id).Options;

        public PortalClient Set(string id, string value)
        {
            var field = Find(id);
            // For a select, only the option with this value stays selected. For a radio, every
            // radio in the group is reset so that only the one with this value is on.
            if (field.Options != null)
                field.Options = field.Options.Select(o => (o.Value, o.Value == value)).ToList();
            else if (field.Type == "radio")
                foreach (var radio in _fields.Where(x => x.Name == field.Name)) radio.On = radio.Value == value;
            else
                field.Value = value;
            return this;
        }

        public PortalClient Check(string id, bool on = true)
        {
            Find(id).On = on;
            return this;
        }

        public PortalClient Select(string id, params string[] values)
        {
            var field = Find(id);
            // Several values may be selected at once, and values with no matching option are
            // ignored.
            field.Options = field.Options.Select(o => (o.Value, values.Contains(o.Value))).ToList();
            return this;
        }

        /// <summary>Checks the employee tree's node with this label.</summary>
        public PortalClient CheckNode(string label)
        {
            // Single throws if no check box, or more than one, has this label.
            _fields.Single(x => x.Type == "checkbox" && x.Label == label).On = true;
            return this;
        }

        /// <summary>
        /// Posts with the clicked button's name so that the page raises its click event.
        /// </summary>
        public PortalClient Click(string id) => Send(Find(id).Name);

        /// <summary>Sets a combo's value and posts it back as its change event.</summary>
        public PortalClient Change(string id, string value)
        {
            Set(id, value);
            // ASP.NET reads __EVENTTARGET to raise the change event of the control it names.
            Find("__EVENTTARGET").Value = Find(id).Name;
            return Send(null);
        }

        /// <summary>
        /// Returns the first field whose name is the id or ends in "$" plus the id, and throws when
        /// there is none.
        /// </summary>
        private Field Find(string id) =>
            _fields.FirstOrDefault(x => x.Name == id || x.Name.EndsWith("$" + id)) ?? throw new InvalidOperationException("No field " + id);

        private PortalClient Send(string button)
        {
            string form = null;
            // Without a button or event target nothing is posted and the request is a GET, as on a
            // first visit.
            if (button != null || _fields.Any(x => x.Name == "__EVENTTARGET" && !string.IsNullOrEmpty(x.Value)))
            {
                var pairs = new List<(string, string)>();
                foreach (var f in _fields)
                {
                    // Encodes the form as a browser does: a select sends one pair per selected
                    // option, and a checked box sends its value or "on". Only the clicked submit
                    // button is sent, and any other input sends its value or an empty string.
                    if (f.Options != null)
                        pairs.AddRange(f.Options.Where(o => o.Selected).Select(o => (f.Name, o.Value)));
                    else if (f.Type == "checkbox" || f.Type == "radio") { if (f.On) pairs.Add((f.Name, f.Value ?? "on")); }
                    else if (f.Type == "submit") { if (f.Name == button) pairs.Add((f.Name, f.Value)); }
                    else pairs.Add((f.Name, f.Value ?? string.Empty));
                }
                form = string.Join("&", pairs.Select(p => HttpUtility.UrlEncode(p.Item1) + "=" + HttpUtility.UrlEncode(p.Item2)));
            }

            var result = Host.Value.Process(_page, _query, _cookie, form);
            Html = result[0];
            // A response without a cookie keeps the previous one.
            _cookie = result[1] ?? _cookie;
            Parse();
            return this;
        }

        private static string Attribute(string tag, string name) =>
            Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"") is var m && m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;

        private void Parse()
        {
            _fields = new List<Field>();
            // Matches an input tag, any non-input tags after it, and then the text up to the next
            // tag, which becomes the label.
            foreach (Match m in Regex.Matches(Html, @"<input\b[^>]*>(?:\s*<(?!input)[^>]*>)*([^<]*)"))
            {
                var tag = m.Value.Substring(0, m.Value.IndexOf('>') + 1);
                var name = Attribute(tag, "name");
                // An input without a name cannot be posted, so it is skipped.
                if (name == null) continue;
                _fields.Add(new Field
                {
                    Name = name,
                    Type = (Attribute(tag, "type") ?? "text").ToLowerInvariant(),
                    Value = Attribute(tag, "value"),
                    On = tag.Contains("checked"),
                    Label = HttpUtility.HtmlDecode(m.Groups[1].Value.Trim())
                });
            }

            foreach (Match m in Regex.Matches(Html, @"<select\b([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(m.Groups[2].Value, @"<option\b([^>]*)>")
                    .Cast<Match>()
                    .Select(o => (Attribute(o.Value, "value"), o.Value.Contains("selected")))
                    .ToList();
                // A single select with no option selected posts its first option, as a browser
                // does.
                if (!m.Groups[1].Value.Contains("multiple") && options.Count > 0 && !options.Any(o => o.Item2))
                    options[0] = (options[0].Item1, true);
                _fields.Add(new Field { Name = Attribute("<x " + m.Groups[1].Value, "name"), Type = "select", Options = options });
            }

            // Kept present and empty after each response so that Change can set it and a later
            // Click is not read as the same change again.
            if (!_fields.Any(x => x.Name == "__EVENTTARGET"))
                _fields.Add(new Field { Name = "__EVENTTARGET", Type = "hidden", Value = string.Empty });
            else
                Find("__EVENTTARGET").Value = string.Empty;
        }
    }
}
