// Stand-in for Gson (GoogleGson): writes Java objects (HashMap, ArrayList, boxed values) as JSON through Newtonsoft.
using System.Linq;
using Java.Util;
using Newtonsoft.Json;

namespace GoogleGson
{
    public class Gson
    {
        public string ToJson(Java.Lang.Object src) => JsonConvert.SerializeObject(Plain(src));

        private static object Plain(object o) => o switch
        {
            HashMap m => m.ToDictionary(e => e.Key?.ToString() ?? "null", e => Plain(e.Value)),
            ArrayList l => l.Select(Plain).ToList(),
            Java.Lang.Object j => Java.Lang.Object.Unwrap(j),
            _ => o
        };
    }
}
