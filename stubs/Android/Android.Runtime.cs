// Stand-in for the Android platform (Mono.Android): Android.Runtime interop surface.
using System;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable { }

    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    public static class JavaObjectExtensions
    {
        // No JNI here: a cast of the managed object, failing like the real cast does.
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
            => instance == null ? null : (TResult)(object)instance;
    }
}
