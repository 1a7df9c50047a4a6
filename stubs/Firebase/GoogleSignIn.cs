// Stand-in for Google sign-in (Android.Gms.Auth.Api, .SignIn, Android.Gms.Common.Apis): the sign-in intent, and the account read from its result's extras.
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Firebase.Auth;

namespace Android.Gms.Common.Apis
{
    public class Api : Java.Lang.Object
    {
        internal Api(string name) { }
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        private GoogleApiClient(Dictionary<Api, Java.Lang.Object> apis) { Apis = apis; }
        internal Dictionary<Api, Java.Lang.Object> Apis { get; }

        public class Builder : Java.Lang.Object
        {
            private readonly Dictionary<Api, Java.Lang.Object> _apis = new Dictionary<Api, Java.Lang.Object>();
            public Builder(Context context) { }
            public Builder AddApi(Api api, Java.Lang.Object options) { _apis[api] = options; return this; }
            public GoogleApiClient Build() => new GoogleApiClient(new Dictionary<Api, Java.Lang.Object>(_apis));
        }
    }
}

namespace Android.Gms.Auth.Api.SignIn
{
    public class GoogleSignInOptions : Java.Lang.Object
    {
        public static GoogleSignInOptions DefaultSignIn { get; } = new GoogleSignInOptions();
        public string ServerClientId { get; private set; }
        public bool IsEmailRequested { get; private set; }

        public class Builder : Java.Lang.Object
        {
            private readonly GoogleSignInOptions _o;
            public Builder(GoogleSignInOptions options) { _o = new GoogleSignInOptions { ServerClientId = options.ServerClientId, IsEmailRequested = options.IsEmailRequested }; }
            public Builder RequestIdToken(string serverClientId) { _o.ServerClientId = serverClientId; return this; }
            public Builder RequestEmail() { _o.IsEmailRequested = true; return this; }
            public GoogleSignInOptions Build() => _o;
        }
    }

    public class GoogleSignInAccount : Java.Lang.Object
    {
        internal GoogleSignInAccount(string id, string idToken, string email, string displayName, string photoUrl)
        {
            Id = id; IdToken = idToken; Email = email; DisplayName = displayName; PhotoUrl = photoUrl == null ? null : Android.Net.Uri.Parse(photoUrl);
        }
        public string Id { get; }
        public string IdToken { get; }
        public string Email { get; }
        public string DisplayName { get; }
        public Android.Net.Uri PhotoUrl { get; }
    }

    public class GoogleSignInResult : Java.Lang.Object
    {
        internal GoogleSignInResult(GoogleSignInAccount account) { SignInAccount = account; }
        public GoogleSignInAccount SignInAccount { get; }
        /// <summary>
        /// Success here only means that an account was read. Google's result also carries a Status
        /// with a status code.
        /// </summary>
        public bool IsSuccess => SignInAccount != null;
    }
}

namespace Android.Gms.Auth.Api
{
    public interface IGoogleSignInApi
    {
        Intent GetSignInIntent(GoogleApiClient client);
        GoogleSignInResult GetSignInResultFromIntent(Intent data);
    }

    public static class Auth
    {
        public static readonly Common.Apis.Api GOOGLE_SIGN_IN_API = new Common.Apis.Api("Auth.GOOGLE_SIGN_IN_API");
        public static IGoogleSignInApi GoogleSignInApi { get; } = new SignInApi();

        // The sign-in screen is Google's app: its intent carries the options; its answer is the result intent's
        // extras "idToken" (required for success), "id", "email", "displayName", "photoUrl".
        private sealed class SignInApi : IGoogleSignInApi
        {
            public const string Action = "com.google.android.gms.auth.GOOGLE_SIGN_IN";

            public Intent GetSignInIntent(GoogleApiClient client)
            {
                var o = client.Apis.TryGetValue(GOOGLE_SIGN_IN_API, out var v) ? (GoogleSignInOptions)v : GoogleSignInOptions.DefaultSignIn;
                return new Intent(Action).PutExtra("serverClientId", o.ServerClientId).PutExtra("requestEmail", o.IsEmailRequested);
            }

            public GoogleSignInResult GetSignInResultFromIntent(Intent data)
            {
                string token = data?.GetStringExtra("idToken");
                // A missing idToken is a failure here even when the options asked for none. Google
                // sign-in succeeds without an ID token unless RequestIdToken was set.
                if (string.IsNullOrEmpty(token)) return new GoogleSignInResult(null);
                string email = data.GetStringExtra("email");
                // When the extra "id" is missing, the email is used as Id. Google sign-in's Id is
                // the account's own user ID.
                var a = new GoogleSignInAccount(data.GetStringExtra("id") ?? email, token, email, data.GetStringExtra("displayName"), data.GetStringExtra("photoUrl"));
                ProviderTokens.Add("google.com", token, a.Id, a.Email, a.DisplayName, a.PhotoUrl?.ToString());
                return new GoogleSignInResult(a);
            }
        }
    }
}
