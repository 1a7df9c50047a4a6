// Stand-in for org.json (Org.Json): JSON arrays and objects handed on to Newtonsoft.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Org.Json
{
    public class JSONArray : Java.Lang.Object
    {
        private readonly JArray _items;
        public JSONArray(string json) : this(JArray.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })) { }
        private JSONArray(JArray items) { _items = items; }

        /// <summary>The value at index as a Java object: String, Long, Double, Boolean, JSONArray, JSONObject, or null.</summary>
        public Java.Lang.Object Get(int index) => _items[index] switch
        {
            JArray a => new JSONArray(a),
            JObject o => new JSONObject(o),
            var v => From(((JValue)v).Value)
        };

        /// <summary>The string at index, or the JSON text of any other value.</summary>
        public string GetString(int index) => _items[index] is JValue { Type: JTokenType.String } s ? (string)s : _items[index].ToString(Formatting.None);

        public override string ToString() => _items.ToString(Formatting.None);
    }

    public class JSONObject : Java.Lang.Object
    {
        private readonly JObject _value;
        internal JSONObject(JObject value) { _value = value; }
        public override string ToString() => _value.ToString(Formatting.None);
    }
}
