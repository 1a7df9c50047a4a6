/*
 * Result envelope made of a success flag, an untyped payload and a message string.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class JsonResponse
    {
        public bool Result { get; set; }
        public object Response { get; set; }
        public string Message { get; set; }
    }

}
