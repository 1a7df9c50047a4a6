// Stand-in for the Android platform (Mono.Android): Android.Content.Res.Resources over the app's Resource ids and strings.xml.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Graphics.Drawables;
using Android.Host;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Resources(Configuration configuration) { Configuration = configuration; }
        public Configuration Configuration { get; }

        // The app's Resource class (nested String/Drawable/Mipmap classes of int ids).
        private static Type Table => AndroidHost.AppAssembly?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("String") != null);

        private static FieldInfo Field(string kind, Func<FieldInfo, bool> match)
            => Table?.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(match);

        // The app's Resources folder: the setting "ResourcesFolder", else "Resources" beside the app assembly.
        internal static string Folder => AndroidHost.SettingPath("ResourcesFolder") ?? Path.Combine(Path.GetDirectoryName(AndroidHost.AppAssembly.Location), "Resources");

        internal static string Name(string kind, int id) => Field(kind, f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id)?.Name
            ?? throw new NotFoundException("No " + kind + " resource " + id);

        public string GetString(int id)
        {
            string name = Name("String", id);
            var e = XDocument.Load(Path.Combine(Folder, "values", "strings.xml")).Root.Elements("string")
                .FirstOrDefault(x => (string)x.Attribute("name") == name) ?? throw new NotFoundException("String resource " + name);
            return e.Value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
        }

        // The id of name in the kind's table ("drawable" -> Resource.Drawable); 0 when the package is not the app's or no such name.
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (defPackage != AndroidHost.PackageName || string.IsNullOrEmpty(defType)) return 0;
            var f = Field(char.ToUpperInvariant(defType[0]) + defType.Substring(1), x => x.Name == name);
            return f == null ? 0 : (int)f.GetValue(null);
        }

        // Drawables are blank placeholders.
        public Drawable GetDrawable(int id) => new Drawable();

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}
