// Stand-in for the Facebook SDK (Xamarin.Facebook, .Login, .Internal): the login screen is Facebook's app; its answer comes back as an activity result.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Firebase.Auth;
using Xamarin.Facebook.Internal;

namespace Xamarin.Facebook
{
    public static class FacebookSdk
    {
        /// <summary>
        /// This SdkInitialize does nothing, while the SDK's SdkInitialize sets the SDK up for the
        /// app, including reading its application ID.
        /// </summary>
        public static void SdkInitialize(Context context) { }
    }

    public class FacebookException : Java.Lang.RuntimeException
    {
        public FacebookException(string message) : base(message) { }
    }

    public interface IFacebookCallback
    {
        void OnCancel();
        void OnError(FacebookException error);
        void OnSuccess(Java.Lang.Object result);
    }

    public interface ICallbackManager
    {
        bool OnActivityResult(int requestCode, int resultCode, Intent data);
    }

    public static class CallbackManagerFactory
    {
        public static ICallbackManager Create() => new CallbackManagerImpl();
    }

    public class AccessToken : Java.Lang.Object
    {
        public AccessToken(string token, string userId) { Token = token; UserId = userId; }
        public static AccessToken CurrentAccessToken { get; set; }
        public string Token { get; }
        public string UserId { get; }
    }
}

namespace Xamarin.Facebook.Internal
{
    // Routes an activity result to the callback registered for its request code.
    public class CallbackManagerImpl : Java.Lang.Object, ICallbackManager
    {
        public const int LoginRequestCode = 6400;
        private readonly Dictionary<int, Func<int, Intent, bool>> _callbacks = new Dictionary<int, Func<int, Intent, bool>>();

        public void RegisterCallback(int requestCode, Func<int, Intent, bool> callback) { lock (_callbacks) _callbacks[requestCode] = callback; }

        public bool OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            Func<int, Intent, bool> c;
            lock (_callbacks) _callbacks.TryGetValue(requestCode, out c);
            return c != null && c(resultCode, data);
        }
    }
}

namespace Xamarin.Facebook.Login
{
    public enum LoginBehavior { NativeWithFallback }

    public class LoginResult : Java.Lang.Object
    {
        /// <summary>
        /// The access token is ignored, so this LoginResult exposes no AccessToken. The SDK's
        /// LoginResult does give it.
        /// </summary>
        public LoginResult(AccessToken accessToken) { }
    }

    public class LoginManager : Java.Lang.Object
    {
        public const string LoginAction = "facebook.login";
        public static LoginManager Instance { get; } = new LoginManager();
        public LoginBehavior LoginBehavior { get; private set; } = LoginBehavior.NativeWithFallback;

        public LoginManager SetLoginBehavior(LoginBehavior behavior) { LoginBehavior = behavior; return this; }

        public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback)
            => ((CallbackManagerImpl)callbackManager).RegisterCallback(CallbackManagerImpl.LoginRequestCode, (code, data) => Answer(code, data, callback));

        // Opens Facebook's login screen for the result request code 6400; the intent carries the asked permissions.
        public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions)
        {
            activity.StartActivityForResult(new Intent(LoginAction).PutExtra("permissions", string.Join(",", permissions))
                .PutExtra("loginBehavior", LoginBehavior.ToString()), CallbackManagerImpl.LoginRequestCode);
        }

        public void LogOut() => AccessToken.CurrentAccessToken = null;

        // Canceled -> OnCancel; extra "error" or no "token" -> OnError; else the access token (extras "token", "userId",
        // with "email", "name" of the user) becomes the current one -> OnSuccess.
        private bool Answer(int resultCode, Intent data, IFacebookCallback callback)
        {
            if (resultCode == (int)Result.Canceled)
            {
                callback.OnCancel();
                return true;
            }
            string token = data?.GetStringExtra("token"), error = data?.GetStringExtra("error");
            if (error != null || string.IsNullOrEmpty(token))
            {
                callback.OnError(new FacebookException(error ?? "Login result without an access token"));
                return true;
            }
            var accessToken = new AccessToken(token, data.GetStringExtra("userId"));
            ProviderTokens.Add("facebook.com", token, accessToken.UserId, data.GetStringExtra("email"), data.GetStringExtra("name"), null);
            AccessToken.CurrentAccessToken = accessToken;
            callback.OnSuccess(new LoginResult(accessToken));
            return true;
        }
    }
}
