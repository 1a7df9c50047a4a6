/*
 * Holds one compile-time constant: the server base URL string.
 */
namespace Garvoto.Receiver.Droid.Utils
    {
        public class Constants
        {
            public const string ServerUrl = "http://identity.eventaudio.example";
}
}
