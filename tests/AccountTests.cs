/*
 * Drives the account actions of the plugin named by P inside a hosted app run and checks the
 * callback line each action answers. Every test opens its own AppRun and prepares state by writing
 * the JSON files and host settings that the app's services read. It then calls actions through
 * app.Call, or through CallWithResult for those that open another app's screen. Because each
 * answer line has text before its status, tests match the line's end. Effects beyond the answer
 * are read straight from FirebaseAuth.Instance, PersistentResources and the database file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Firebase.Auth;
using Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;
using Garvoto.Receiver.Droid.Utils;
using Newtonsoft.Json.Linq;
using Org.Apache.Cordova;
using Xunit;

namespace Garvoto.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Generic is the image a profile answer shows while the user has no photo of their own;
        /// DeleteImage answers it too.
        /// </summary>
        const string P = "GarvotoPlugin", Generic = "assets/img/garvoto/generic.png", AnnMail = "ann@example.org";
        const string Ann = "{\"Name\":\"Ann\",\"Email\":\"ann@example.org\",\"Password\":\"secret1\",\"RepeatPassword\":\"secret1\"}";
        const string AnnLogin = "{\"Email\":\"ann@example.org\",\"Password\":\"secret1\"}", Rate = "{\"Comment\":\"Great\",\"Rate\":5}";
        /// <summary>
        /// These bytes are handed to the camera result as a bitmap; the photo test expects the
        /// stored copy to decode back to width 1.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        /// <summary>
        /// Builds the expected success answer. bool.ToString gives True or False, so it is
        /// lower-cased for JSON: Profile("Ann", AnnMail, Generic) ends in
        /// "canCreateEvents":false,"userStatistics":[]}.
        /// </summary>
        static string Profile(string name, string email, string image, bool canCreate = false)
            => $"success {{\"name\":\"{name}\",\"email\":\"{email}\",\"image\":\"{image}\",\"canCreateEvents\":{canCreate.ToString().ToLower()},\"userStatistics\":[]}}";

        /// <summary>
        /// Parses from the first brace to the end, so the line must end with one JSON object; a
        /// line without a brace throws, because Substring gets -1.
        /// </summary>
        static JToken Payload(string line) => JObject.Parse(line.Substring(line.IndexOf('{')));

        // The action opens another app's screen; its result then comes to the activity as the host delivers it.
        static string CallWithResult(string action, string json, int request, Result result, Intent data)
        {
            // Counting the activities before the call lets the wait below see the screen this
            // action opens.
            int n = AndroidHost.StartedActivities.Count;
            var id = CordovaHost.Exec(P, action, json);
            // Waits at most 250 × 20 ms, about 5 s, and goes on even if no screen opened.
            for (int i = 0; i < 250 && AndroidHost.StartedActivities.Count == n; i++) Thread.Sleep(20);
            // The action waits right after opening the screen: a result that came before is lost, so it is given again
            // until answered (one that comes while nobody waits is dropped).
            string line = null;
            // There are up to three deliveries, waiting 2 s, 2 s and 15 s, so about 19 s in all;
            // null comes back if none was answered.
            for (int i = 0; i < 3 && line == null; i++)
            {
                AndroidHost.DeliverActivityResult(request, result, data);
                line = CordovaHost.WaitCallback(id, i < 2 ? 2000 : 15000);
            }
            return line;
        }

        static Intent Extras(string pairs)
        {
            var i = new Intent();
            // Takes space-separated name=value pairs, so "a=1 b=2" sets two string extras and an
            // empty text sets none; a pair without = throws, and any text after a second = is
            // dropped.
            foreach (var p in pairs.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))) i.PutExtra(p[0], p[1]);
            return i;
        }

        [Fact]
        public void SignupLoginAndLogoutAnswerTheProfile()
        {
            using var app = new AppRun();
            // The state at start reaches the page only when the looper runs it after LoadPlugins (MainActivity's comment),
            // so it is taken if it came and the check is left to Logout's.
            app.Js("'userUnLogged'", 0);
            Assert.EndsWith(Profile("Ann", AnnMail, Generic), app.Call(P, "Signup", Ann));
            // Marks the signed-up user's uid as able to create events, which the profile shows as
            // canCreateEvents true after the next Login.
            File.WriteAllText(Path.Combine(app.Folder, "run", "database.json"), $"{{\"Users\":{{\"{FirebaseAuth.Instance.CurrentUser.Uid}\":{{\"CanCreateEvents\":true}}}}}}");
            Assert.EndsWith(" success", app.Call(P, "Logout"));
            Assert.NotNull(app.Js("'userUnLogged'"));
            Assert.EndsWith(" success", app.Call(P, "GetLoggedUser"));
            Assert.EndsWith(Profile("Ann", AnnMail, Generic, true), app.Call(P, "Login", AnnLogin));
            Assert.EndsWith(Profile("Ann B", AnnMail, Generic, true), app.Call(P, "EditProfile", "{\"Name\":\"Ann B\"}"));
            Assert.EndsWith(" success", app.Call(P, "RecoverAccount", "{\"Email\":\"ann@example.org\"}"));
        }

        [Fact]
        public void AccountErrorsComeBackAsTheServiceGivesThem()
        {
            using var app = new AppRun();
            // No one has signed up in this new run, so there is no profile to save.
            Assert.EndsWith(" error PROFILE_SAVE_ERROR", app.Call(P, "EditProfile", "{\"Name\":\"X\"}"));
            Assert.EndsWith(" error LOGIN_ERROR_TYPESIGNUP", app.Call(P, "SignupSocial", "{\"Type\":\"tw\"}"));
            // A current user with no providers makes GetLoggedUser answer a bare success, as it
            // does for a logged-out user.
            File.WriteAllText(Path.Combine(AndroidHost.SettingPath("DataFolder"), "firebase-auth.json"), "{\"Users\":{\"anon\":{\"Providers\":{}}},\"CurrentUid\":\"anon\"}");
            Assert.EndsWith(" success", app.Call(P, "GetLoggedUser"));
            app.Call(P, "Signup", Ann);
            Assert.EndsWith(" error Email already used by another account.", app.Call(P, "Signup", Ann));
            AndroidHost.Settings["FirebaseAuthOffline"] = true; // the service never answers: the app's 4 s wait runs out
            Assert.EndsWith(" error ERROR_EXEPTION", app.Call(P, "Login", AnnLogin));
        }

        [Theory]
        [InlineData("go", 9001, "idToken=g1 id=g1 email=gee@example.org displayName=Gee photoUrl=https://img.example.org/gee.png", "Gee|gee@example.org|https://img.example.org/gee.png")]
        [InlineData("fb", 6400, "token=f1 userId=f1 email=eff@example.org name=Eff", "Eff|eff@example.org|" + Generic)]
        [InlineData("go", 9001, null, "error LOGIN_ERROR_TOKEN")]
        [InlineData("fb", 6400, null, "error LOGIN_ERROR_TOKEN")]
        public void SocialSignInUsesTheProviderAppsResult(string type, int request, string extras, string expected)
        {
            using var app = new AppRun();
            // Each provider answers on its own request code, 9001 or 6400; null extras stand for a
            // cancelled sign-in with an empty intent.
            var answer = CallWithResult("SignupSocial", "{\"Type\":\"" + type + "\"}", request, extras == null ? Result.Canceled : Result.Ok, Extras(extras ?? ""));
            var p = expected.Split('|');
            // Three parts are the name, email and image of the expected profile; the fb row has no
            // photo URL, so its profile shows Generic.
            Assert.EndsWith(p.Length == 3 ? Profile(p[0], p[1], p[2]) : expected, answer);
        }

        [Fact]
        public void CameraPhotoIsStoredAndShownUntilDeleted()
        {
            using var app = new AppRun();
            // The camera result comes on request 15001 with the bitmap under the data extra.
            var photo = CallWithResult("SelectImage", "{}", 15001, Result.Ok, new Intent().PutExtra("data", BitmapFactory.DecodeByteArray(Png, 0, Png.Length)));
            var uri = (string)Payload(photo)["photo"];
            // The photo comes back as a PNG data URI; stripping its prefix leaves the base64
            // image.
            var bytes = Convert.FromBase64String(uri.Substring("data:image/png;base64,".Length));
            Assert.Equal(1, BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length).Width);
            // The photo chosen before Signup becomes the new account's image.
            Assert.EndsWith(Profile("Ann", AnnMail, uri), app.Call(P, "Signup", Ann));
            Assert.EndsWith(" success {\"photo\":\"" + Generic + "\"}", app.Call(P, "DeleteImage"));
            Assert.EndsWith(Profile("Ann", AnnMail, Generic), app.Call(P, "GetLoggedUser"));
            // A second photo is stored as the Photo resource, and Logout removes it.
            CallWithResult("SelectImage", "{}", 15001, Result.Ok, new Intent().PutExtra("data", BitmapFactory.DecodeByteArray(Png, 0, Png.Length)));
            Assert.NotNull(PersistentResources.GetResource<byte[]>("Photo"));
            app.Call(P, "Logout");
            Assert.Null(PersistentResources.GetResource<byte[]>("Photo"));
        }

        [Fact]
        public void CancelledCameraAnswersError()
        {
            using var app = new AppRun();
            // TrimEnd lets the check hold whether or not the error answer ends with a space.
            Assert.EndsWith(" error", CallWithResult("SelectImage", "{}", 15001, Result.Canceled, new Intent()).TrimEnd());
        }

        [Fact]
        public void RatingOfTheJoinedEventIsWrittenToTheDatabase()
        {
            using var app = new AppRun(database: EventData.Database());
            app.Call(P, "Signup", Ann);
            // The code is written in lower case, but the rating below is found under the key for
            // AB12.
            Assert.EndsWith("success {\"page\":\"SelectLanguage\"}", app.Call(P, "WriteCode", "{\"EventCode\":\"ab12\"}"));
            Assert.EndsWith(" success", app.Call(P, "RateApp", Rate));
            var rates = (JObject)JObject.Parse(File.ReadAllText(AndroidHost.SettingPath("FirebaseDatabaseFile")))["Rates"][EventData.Key("AB12")];
            var r = rates.Properties().Single().Value;
            Assert.Equal(("Great", 5, FirebaseAuth.Instance.CurrentUser.Uid), ((string)r["Comment"], (int)r["Rate"], (string)r["UidPlayer"]));
            // The date is local time in dd/MM/yyyy HH:mm:ss and must fall within the last minute.
            Assert.InRange(DateTime.ParseExact((string)r["Date"], "dd/MM/yyyy HH:mm:ss", null), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void UserEventListsAreEmptyWithoutEventsAndMissingWhenTheReadFails()
        {
            using var app = new AppRun();
            app.Call(P, "Signup", Ann);
            var db = AndroidHost.SettingPath("FirebaseDatabaseFile");
            foreach (var get in new[] { GarvotoFirebase.GetMyEvents, GarvotoFirebase.GetEventsAsParticipant })
            {
                File.WriteAllText(db, "{\"Users\":{}}");
                var none = get();
                // Value?.Count makes this fail when the list is missing rather than empty.
                Assert.Equal((true, 0), (none.ConnectionState, none.Value?.Count));
                File.WriteAllText(db, "{"); // unreadable: the read is cancelled
                var failed = get();
                Assert.Equal((false, null), (failed.ConnectionState, failed.Value));
            }
        }

        [Fact]
        public void RatingNeedsCommentRateOneToFiveAndAJoinedEvent()
        {
            using var app = new AppRun(database: EventData.Database());
            GarvotoDeviceResources.GetInstance.ServerInfo = new ServerInfoCls(); // as in a new process: no event joined yet
            Assert.EndsWith(" error RATEAPP_BADPARAMS_ERROR", app.Call(P, "RateApp", Rate));
            app.Call(P, "WriteCode", "{\"EventCode\":\"ab12\"}");
            // A missing comment, rate 0, rate 6 and a null rate each fail the same way.
            foreach (var bad in new[] { "{\"Rate\":3}", "{\"Comment\":\"x\",\"Rate\":0}", "{\"Comment\":\"x\",\"Rate\":6}", "{\"Comment\":\"x\",\"Rate\":null}" })
                Assert.EndsWith(" error RATEAPP_BADPARAMS_ERROR", app.Call(P, "RateApp", bad));
            Assert.Null(JObject.Parse(File.ReadAllText(AndroidHost.SettingPath("FirebaseDatabaseFile")))["Rates"]);
        }
    }
}
