// Stand-in for the Android platform (Mono.Android): Java.IO.File over this machine's file system.
using System.IO;

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        /// <summary>
        /// Here a rooted child replaces the parent (Path.Combine), where Java joins the two.
        /// </summary>
        public File(string parent, string child) { Path = System.IO.Path.Combine(parent, child); }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public bool Mkdirs()
        {
            if (Directory.Exists(Path)) return false;
            try { Directory.CreateDirectory(Path); return true; } catch (IOException) { return false; }
        }

        public override string ToString() => Path;
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}
