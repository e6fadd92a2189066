/*
 * Pairs the deserialized body (Item1) with the raw HttpResponseMessage (Item2) it came from.
 */
using System;
using System.Net.Http;

namespace ZenveVia.Common.Tools
{
    public class Response<T> : Tuple<T, HttpResponseMessage>
    {
        public Response(T content, HttpResponseMessage httpResponseMessage) : base(content, httpResponseMessage)
        {
        }
    }
}
