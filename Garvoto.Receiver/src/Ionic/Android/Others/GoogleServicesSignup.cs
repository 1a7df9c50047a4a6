/*
 * Holds a single integer constant, 9001, exposed as RC_SIGN_IN.
 */
namespace Garvoto.Receiver.Ionic.Android.Others
{
    public class GoogleServicesSignup
    {
        public const int RC_SIGN_IN = 9001;
    }
}
