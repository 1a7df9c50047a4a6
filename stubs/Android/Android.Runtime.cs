// Stand-in for the Android platform (Mono.Android): Android.Runtime interop surface.
using System;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable { }

    public enum JniHandleOwnership { }

    public static class JavaObjectExtensions
    {
        // No JNI here: a cast of the managed object, failing like the real cast does.
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
            => instance == null ? null : (TResult)(object)instance;
    }
}
