// Stand-in for Firebase Storage (Firebase.Storage): files under the folder named by the setting FirebaseStorageFolder.
using System;
using System.IO;
using Android.Gms.Tasks;
using Android.Host;

namespace Firebase.Storage
{
    public class StorageException : FirebaseException
    {
        /// <summary>
        /// Carries only a message. Firebase's StorageException also has an error code, such as
        /// object-not-found.
        /// </summary>
        public StorageException(string message) : base(message) { }
    }

    public class FirebaseStorage : Java.Lang.Object
    {
        public static FirebaseStorage Instance { get; } = new FirebaseStorage();
        public StorageReference Reference => new StorageReference("");
    }

    public class StorageReference : Java.Lang.Object
    {
        internal StorageReference(string path) { Path = path; }
        public string Path { get; }
        public StorageReference Child(string path) => new StorageReference(string.Join("/", (Path + "/" + path).Split('/', StringSplitOptions.RemoveEmptyEntries)));

        // The file's bytes; fails when it is missing or larger than the maximum.
        public Task GetBytes(long maxDownloadSizeBytes) => Task.Run(() =>
        {
            string folder = AndroidHost.SettingPath("FirebaseStorageFolder");
            string file = folder == null ? null : System.IO.Path.Combine(folder, Path);
            if (file == null || !File.Exists(file)) throw new StorageException("No such file.");
            if (new FileInfo(file).Length > maxDownloadSizeBytes)
                throw new StorageException("File larger than the maximum.");
            return Java.Lang.Object.From(File.ReadAllBytes(file));
        });
    }
}
