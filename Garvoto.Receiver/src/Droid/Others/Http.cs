/*
 * Performs blocking HTTP GET requests with OkHttp, returning the body as a string or as bytes and
 * the status code through code; on any exception code is 999 and null is returned.
 */
using Square.OkHttp3;
using System;

namespace Garvoto.Receiver.Droid.Others
{
    public class Http
    {
        public static String GetJsonResponse(string url, out int code)
        {
            try
            {
                OkHttpClient client = new OkHttpClient();

                Request request = new Request.Builder().Url(url).Build();

                // Execute runs synchronously, so these methods must be called off the Android main
                // thread.
                Response response = client.NewCall(request).Execute();

                code = response.Code();

                return response.Body().String();
            }
            catch (Exception)
            {
                code = 999;
            }
            return null;
        }

        public static byte[] GetJsonResponseByte(string url, out int code)
        {
            try
            {
                OkHttpClient client = new OkHttpClient();

                Request request = new Request.Builder().Url(url).Build();

                Response response = client.NewCall(request).Execute();

                code = response.Code();

                return response.Body().Bytes();
            }
            catch (Exception)
            {
                code = 999;
            }
            return null;
        }
    }
}
