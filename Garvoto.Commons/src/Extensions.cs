using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Garvoto.Commons
{
    public static class Extensions
    {
        public static string JsonSerialize(this object obj) => JsonConvert.SerializeObject(obj);

        public static T JsonDeserialize<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static T Deserialize<T>(this string json) => json.JsonDeserialize<T>();

        public static JsonResponse CreateJsonResponse(this bool result, string message = null) =>
            new JsonResponse { Result = result, Message = message };

        /// <summary>Writes the exception with its inner ones to the console; only its stack trace when full is false.</summary>
        public static void PrintStackTrace2(this Exception ex, bool full = true) =>
            Console.WriteLine(full ? ex.ToString() : ex.StackTrace);

        /// <summary>GZip-compressed UTF-8 text back to a string.</summary>
        public static string Unzip(this byte[] bytes)
        {
            using (var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Epoch milliseconds to a UTC date; null when out of range.</summary>
        public static DateTime? ConvertToDateTime(this long epochMs)
        {
            try { return DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        public static long ToEpochDateTime(this DateTime date) => new DateTimeOffset(date).ToUnixTimeMilliseconds();

        /// <summary>A negative value is read as the unsigned 16-bit number with the same low bits.</summary>
        public static int ToUnsigned(this int value) => value < 0 ? value & 0xFFFF : value;

        /// <summary>A negative value is read as the unsigned 32-bit number with the same low bits.</summary>
        public static long ToUnsigned(this long value) => value < 0 ? value & 0xFFFFFFFF : value;
    }
}
