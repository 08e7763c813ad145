// Stands in for the Crestron SDK's Crestron.SimplSharp.Net.Http, which no registry serves here.
// HttpClient.Get makes a real HTTP GET with System.Net.Http.
using System;

namespace Crestron.SimplSharp.Net.Http
{
    public class HttpClient
    {
        // Returns the body of the page; a status that is not a success throws HttpException
        public String Get(String url)
        {
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            using (System.Net.Http.HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpException("GET " + url + " answered " + (int)response.StatusCode, new HttpClientResponse((int)response.StatusCode));
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }

    public class HttpClientResponse
    {
        public HttpClientResponse(int code)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    public class HttpException : Exception
    {
        public HttpException(String message, HttpClientResponse response) : base(message)
        {
            Response = response;
        }

        public HttpClientResponse Response { get; private set; }
    }
}
