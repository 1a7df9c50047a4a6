// Stand-in for Cordova (Org.Apache.Cordova.Whitelist): URL patterns ("*", "scheme://host/path" with * wildcards) and matching URLs against them.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Org.Apache.Cordova
{
    public class Whitelist : Java.Lang.Object
    {
        private readonly List<Regex> _entries = new List<Regex>();

        private static string Glob(string s) => Regex.Escape(s).Replace(@"\*", ".*");

        // A pattern without a path admits every path of its host; with subdomains the host's subdomains too.
        public void AddWhiteListEntry(string origin, bool subdomains)
        {
            string re;
            var m = Regex.Match(origin, @"^([^:/]+)://([^/]*)(.*)$");
            if (origin == "*") re = ".*";
            else if (!m.Success) re = Glob(origin);
            else re = Glob(m.Groups[1].Value) + "://" + (subdomains ? @"([^/]*\.)?" : "") + Glob(m.Groups[2].Value)
                + (m.Groups[3].Value == "" ? "([/?#].*)?" : Glob(m.Groups[3].Value));
            lock (_entries) _entries.Add(new Regex("^" + re + "$", RegexOptions.IgnoreCase));
        }

        public bool IsUrlWhiteListed(string url)
        {
            lock (_entries) return url != null && _entries.Any(r => r.IsMatch(url));
        }
    }
}
