/*
 * Pairs a result value with a ConnectionState flag that each operation sets in its own way.
 */
namespace Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase
{
    public class FirebaseValue<T>
    {
        public T Value { get; set; }
        public bool ConnectionState { get; set; }
    }
}
