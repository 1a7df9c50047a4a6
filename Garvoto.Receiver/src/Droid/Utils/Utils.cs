/*
 * Static helpers that read the device IP from the latest measurements, turn bitmaps into Base64
 * text or byte arrays, build image data URLs with a generic-image fallback, and format questions
 * as HTML for an email.
 */
using Android.Graphics;
using Android.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.Text;
using Garvoto.Commons;
using Garvoto.Receiver.Ionic.Android.Others;
using Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;
using Garvoto.Receiver.Droid.Others;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using Activity = Android.App.Activity;
using Point = Android.Graphics.Point;

namespace Garvoto.Receiver.Droid.Utils
{
    public class Utils
    {
        public static string GotIp()
        {
            try
            {
                // Returns null when measurements or Wi-Fi info are missing; a missing activity
                // throws and is also turned into null by the catch.
                return MainActivity.GetInstance().MeasurementsGarvoto?.GetValues()?.WifiInfo?.Ip;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("APP1->Excepcion GotIp: " + ex.Message);
                ex.PrintStackTrace2(false);
                return null;
            }
        }

        public static string EncodeToBase64(Bitmap image)
        {
            var imagen = image;
            var stream = new MemoryStream();
            // PNG is lossless, so the quality value 75 has no effect; the Default Base64 flags
            // insert line breaks into the text.
            imagen.Compress(Bitmap.CompressFormat.Png, 75, stream);
            var bytes = stream.ToArray();
            var imgStr = Base64.EncodeToString(bytes, Base64Flags.Default);
            return imgStr;
        }

        public static byte[] EncodeToBytes(Bitmap image)
        {
            var imagen = image;
            var stream = new MemoryStream();
            imagen.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
            var bytes = stream.ToArray();
            return bytes;
        }

        public static string GetImage(string url)
        {
            string dSpeakerImage;
            // Returns a data URL only on HTTP 200 with a body; any other outcome yields the
            // bundled generic image path.
            var photo = Http.GetJsonResponseByte(url, out var code);

            if (photo != null && code == 200)
            {
                dSpeakerImage = "data:image/png;base64," + System.Convert.ToBase64String(photo);
            }
            else
            {
                dSpeakerImage = "assets/img/garvoto/generic.png";
            }

            return dSpeakerImage;
        }

        public static string GetImage(byte[] data, bool generic = true)
        {
            string dSpeakerImage = null;

            // With null data, returns the generic image path, or null when generic is false.
            if (data != null)
            {
                dSpeakerImage = "data:image/png;base64," + System.Convert.ToBase64String(data);
            }
            else if (generic)
            {
                dSpeakerImage = "assets/img/garvoto/generic.png";
            }

            return dSpeakerImage;
        }


        /// <summary>
        /// Questions are ordered by descending Id into an array of the same size. Each one fills
        /// the question_email template with its name, time and likes, plus the translation when
        /// present and the original text otherwise. The joined text is parsed as HTML.
        /// </summary>
        public static ISpanned GenerateQuestionForEmail(List<Questions> questions, Android.Content.Res.Resources res)
        {
            var _questions = new Questions[questions.Count];
            questions.OrderByDescending(p => p.Id).ToArray().CopyTo(_questions, 0);

            var builder = new StringBuilder();
            var stringResult = res.GetString(Resource.String.question_email);
            foreach (var r in _questions)
            {
                builder.Append(string.Format(stringResult, r.Name, r.STime, r.Qlikes, string.IsNullOrEmpty(r.Translate) ? r.Question : r.Translate));
            }
            return Html.FromHtml(builder.ToString());
        }
    }
}
