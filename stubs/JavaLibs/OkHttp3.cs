// Stand-in for OkHttp (Square.OkHttp3): synchronous HTTP calls handed on to System.Net.Http.
using System.Net.Http;
using System.Text;

namespace Square.OkHttp3
{
    public class OkHttpClient
    {
        internal static readonly HttpClient Http = new HttpClient();
        public Call NewCall(Request request) => new Call(request);
    }

    public class Request
    {
        internal string Url;

        public class Builder
        {
            private string _url;
            public Builder Url(string url) { _url = url; return this; }
            /// <summary>
            /// Unlike OkHttp, whose Builder rejects a URL it cannot parse and whose Build throws
            /// when no URL was set, this stub keeps any text, null included.
            /// </summary>
            public Request Build() => new Request { Url = _url };
        }
    }

    public class Call
    {
        private readonly Request _request;
        internal Call(Request request) { _request = request; }

        public Response Execute()
        {
            using var reply = OkHttpClient.Http.Send(new HttpRequestMessage(HttpMethod.Get, _request.Url));
            var charset = reply.Content.Headers.ContentType?.CharSet?.Trim('"');
            return new Response((int)reply.StatusCode, new ResponseBody(reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult(),
                string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset)));
        }
    }

    public class Response
    {
        private readonly int _code;
        private readonly ResponseBody _body;
        internal Response(int code, ResponseBody body) { _code = code; _body = body; }
        public int Code() => _code;
        public ResponseBody Body() => _body;
    }

    public class ResponseBody
    {
        private readonly byte[] _bytes;
        private readonly Encoding _encoding;
        internal ResponseBody(byte[] bytes, Encoding encoding) { _bytes = bytes; _encoding = encoding; }
        public byte[] Bytes() => _bytes;
        public string String() => _encoding.GetString(_bytes);
    }
}
