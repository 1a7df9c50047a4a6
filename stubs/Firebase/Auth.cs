// Stand-in for Firebase (Firebase, Firebase.Auth): the app and email/password and Facebook/Google accounts, kept in <DataFolder>/firebase-auth.json.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Gms.Tasks;
using Android.Host;
using Android.OS;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    public class FirebaseException : Java.Lang.RuntimeException
    {
        public FirebaseException(string message) : base(message) { }
    }

    public class FirebaseApp : Java.Lang.Object
    {
        private static FirebaseApp _instance;
        private FirebaseApp(Context context) { }
        public static FirebaseApp Instance => _instance;

        public static FirebaseApp InitializeApp(Context context)
        {
            lock (typeof(FirebaseApp)) return _instance ??= new FirebaseApp(context);
        }

        // A new ID token of the signed-in user (the task fails when nobody is signed in).
        public Task GetToken(bool forceRefresh) => Task.Run(() => Auth.FirebaseAuth.Instance.CurrentUser is Auth.FirebaseUser u
            ? new Auth.GetTokenResult(u.Uid + "." + Guid.NewGuid().ToString("N"))
            : throw new FirebaseException("Nobody signed in."));
    }
}

namespace Firebase.Auth
{
    /// <summary>
    /// Every failure in this stub is this one class with only a message, while Firebase raises
    /// subclasses such as FirebaseAuthWeakPasswordException or FirebaseAuthUserCollisionException
    /// and gives each an error code.
    /// </summary>
    public class FirebaseAuthException : FirebaseException
    {
        public FirebaseAuthException(string message) : base(message) { }
    }

    public class GetTokenResult : Java.Lang.Object
    {
        /// <summary>
        /// The token string is dropped and the class exposes no token, whereas Firebase's
        /// GetTokenResult hands the ID token to the caller.
        /// </summary>
        internal GetTokenResult(string token) { }
    }

    public class AuthResult : Java.Lang.Object
    {
        /// <summary>
        /// The user is dropped, whereas Firebase's AuthResult gives the signed-in user back to the
        /// caller.
        /// </summary>
        internal AuthResult(FirebaseUser user) { }
    }

    public class AuthCredential : Java.Lang.Object
    {
        internal AuthCredential(string provider, string token) { Provider = provider; Token = token; }
        public string Provider { get; }
        internal string Token { get; }
    }

    public static class FacebookAuthProvider
    {
        public static AuthCredential GetCredential(string accessToken) => new AuthCredential("facebook.com", accessToken);
    }

    public static class GoogleAuthProvider
    {
        /// <summary>
        /// The access token is ignored and only the ID token picks the account, while Firebase's
        /// Google credential carries both.
        /// </summary>
        public static AuthCredential GetCredential(string idToken, string accessToken) => new AuthCredential("google.com", idToken);
    }

    public class UserProfileChangeRequest : Java.Lang.Object
    {
        public string DisplayName { get; private set; }

        public class Builder : Java.Lang.Object
        {
            private readonly UserProfileChangeRequest _r = new UserProfileChangeRequest();
            public Builder SetDisplayName(string displayName) { _r.DisplayName = displayName; return this; }
            public UserProfileChangeRequest Build() => _r;
        }
    }

    // Who signed in at a provider: tokens the Facebook and Google sign-in stand-ins issued in this run.
    internal static class ProviderTokens
    {
        private static readonly System.Collections.Generic.Dictionary<string, JObject> Issued = new System.Collections.Generic.Dictionary<string, JObject>();
        public static void Add(string provider, string token, string id, string email, string name, string photo)
        {
            lock (Issued) Issued[provider + " " + token] = new JObject { ["Id"] = id ?? email ?? token, ["Email"] = email, ["DisplayName"] = name, ["PhotoUrl"] = photo };
        }
        public static JObject Get(string provider, string token) { lock (Issued) return Issued.TryGetValue(provider + " " + token, out var u) ? u : null; }
    }

    // A user of the account file; its fields are read from the file each time.
    public class FirebaseUser : Java.Lang.Object
    {
        internal FirebaseUser(string uid) { Uid = uid; }
        public string Uid { get; }
        private string Field(string name) => (string)FirebaseAuth.Instance.Record(Uid)?[name];
        public string Email => Field("Email");
        public string DisplayName => Field("DisplayName");
        public Android.Net.Uri PhotoUrl => Field("PhotoUrl") is string p ? Android.Net.Uri.Parse(p) : null;
        public bool IsAnonymous => FirebaseAuth.Instance.Record(Uid)?["Providers"] is not JObject { Count: > 0 };

        public Task UpdateProfile(UserProfileChangeRequest request) => FirebaseAuth.Instance.Change(() =>
        {
            var u = FirebaseAuth.Instance.Record(Uid) ?? throw FirebaseAuth.UserNotFound();
            if (request.DisplayName != null) u["DisplayName"] = request.DisplayName;
            return null;
        }, false);
    }

    public class FirebaseAuth : Java.Lang.Object
    {
        public static FirebaseAuth Instance { get; } = new FirebaseAuth();
        private readonly JsonFile _file = new JsonFile(() => AndroidHost.SettingPath("DataFolder") is string d ? System.IO.Path.Combine(d, "firebase-auth.json") : null);
        private EventHandler<AuthStateEventArgs> _authState;

        public class AuthStateEventArgs : EventArgs
        {
            public AuthStateEventArgs(FirebaseAuth auth) { Auth = auth; }
            public FirebaseAuth Auth { get; }
        }

        // A handler hears the state when added, then at every sign-in and sign-out, on the UI thread.
        public event EventHandler<AuthStateEventArgs> AuthState
        {
            add { lock (this) _authState += value; Notify(value); }
            remove { lock (this) _authState -= value; }
        }

        private void Notify(EventHandler<AuthStateEventArgs> h) => new Handler(Looper.MainLooper).Post(() => h?.Invoke(this, new AuthStateEventArgs(this)));

        private JObject Data
        {
            get
            {
                if (_file.Load() is not JObject o) _file.Root = o = new JObject();
                return o;
            }
        }

        private JObject Users => Data["Users"] as JObject ?? (JObject)(Data["Users"] = new JObject());
        internal JObject Record(string uid) { lock (this) return Users[uid] as JObject; }

        public FirebaseUser CurrentUser
        {
            get { lock (this) return Data["CurrentUid"] is JValue { Type: JTokenType.String } v && Users[(string)v] != null ? new FirebaseUser((string)v) : null; }
        }

        // Runs a change of the accounts on the task's thread and saves it; a change of the signed-in user tells the AuthState handlers.
        // With the setting "FirebaseAuthOffline": true the service is unreachable: the task never completes.
        internal Task Change(Func<Java.Lang.Object> change, bool signInChange) => (bool?)AndroidHost.Settings["FirebaseAuthOffline"] == true ? new Task() : Task.Run(() =>
        {
            Java.Lang.Object r;
            lock (this)
            {
                r = change();
                _file.Save();
            }
            if (signInChange) Notify(_authState);
            return r;
        });

        internal static FirebaseAuthException UserNotFound() => new FirebaseAuthException("No such account.");

        private static string Hash(string uid, string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid + ":" + password)));

        private JObject ByEmail(string email) => Users.Properties().Select(p => p.Value as JObject)
            .FirstOrDefault(u => string.Equals((string)u?["Email"], email, StringComparison.OrdinalIgnoreCase));

        private static void CheckEmail(string email)
        {
            if (email == null || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                throw new FirebaseAuthException("Badly formatted email.");
        }

        private AuthResult SignIn(JObject user)
        {
            Data["CurrentUid"] = ((JProperty)user.Parent).Name;
            return new AuthResult(new FirebaseUser(((JProperty)user.Parent).Name));
        }

        private static string NewUid() => new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 28));

        private JObject NewUser(string email)
        {
            string uid = NewUid();
            Users[uid] = new JObject { ["Email"] = email, ["Providers"] = new JObject() };
            return (JObject)Users[uid];
        }

        public Task CreateUserWithEmailAndPassword(string email, string password) => Change(() =>
        {
            CheckEmail(email);
            if (password == null || password.Length < 6)
                throw new FirebaseAuthException("Password shorter than 6 characters.");
            if (ByEmail(email) != null)
                throw new FirebaseAuthException("Email already used by another account.");
            var u = NewUser(email);
            u["Providers"]["password"] = email;
            u["PasswordHash"] = Hash(((JProperty)u.Parent).Name, password);
            return SignIn(u);
        }, true);

        public Task SignInWithEmailAndPassword(string email, string password) => Change(() =>
        {
            CheckEmail(email);
            var u = ByEmail(email) ?? throw UserNotFound();
            if ((string)u["PasswordHash"] != Hash(((JProperty)u.Parent).Name, password ?? ""))
                throw new FirebaseAuthException("Wrong password.");
            return SignIn(u);
        }, true);

        // The provider's user is found by its id at that provider, else by email (and linked), else created.
        public Task SignInWithCredential(AuthCredential credential) => Change(() =>
        {
            var p = ProviderTokens.Get(credential.Provider, credential.Token)
                ?? throw new FirebaseAuthException("Unknown or expired sign-in token.");
            string id = (string)p["Id"], email = (string)p["Email"];
            var u = Users.Properties().Select(x => x.Value as JObject).FirstOrDefault(x => (string)x?["Providers"]?[credential.Provider] == id)
                ?? (email != null ? ByEmail(email) : null) ?? NewUser(email);
            u["Providers"][credential.Provider] = id;
            if (u["DisplayName"] == null) u["DisplayName"] = p["DisplayName"];
            if (u["PhotoUrl"] == null) u["PhotoUrl"] = p["PhotoUrl"];
            return SignIn(u);
        }, true);

        public Task SendPasswordResetEmail(string email) => Change(() =>
        {
            CheckEmail(email);
            // No email is sent and only the account's existence is checked, whereas Firebase mails
            // a reset link to the address.
            if (ByEmail(email) == null) throw UserNotFound();
            return null;
        }, false);

        public void SignOut()
        {
            lock (this)
            {
                Data["CurrentUid"] = null;
                _file.Save();
            }
            Notify(_authState);
        }
    }
}
