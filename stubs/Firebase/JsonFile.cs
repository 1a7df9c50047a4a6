// Stand-in helper for the Firebase services: the JSON file that keeps a service's data (read again when it changed on disk).
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    internal sealed class JsonFile
    {
        private readonly Func<string> _path;
        private string _loaded;
        private DateTime _stamp;
        public JToken Root;

        public JsonFile(Func<string> path) { _path = path; }

        // The data, reloaded when the file named by the setting is another one or was written since; null when there is none.
        public JToken Load()
        {
            string p = _path();
            var stamp = p != null && File.Exists(p) ? File.GetLastWriteTimeUtc(p) : default;
            if (p != _loaded || stamp != _stamp)
            {
                string text = stamp == default ? null : File.ReadAllText(p);
                Root = string.IsNullOrWhiteSpace(text) ? null : JToken.ReadFrom(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
                _loaded = p;
                _stamp = stamp;
            }
            return Root;
        }

        public void Save()
        {
            if (_loaded == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_loaded));
            File.WriteAllText(_loaded, Root?.ToString() ?? "null");
            _stamp = File.GetLastWriteTimeUtc(_loaded);
        }
    }
}
