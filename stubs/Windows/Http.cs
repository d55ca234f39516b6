// Stand-in for Windows.Web.Http, handed on to System.Net.Http.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using NetHttp = System.Net.Http;

namespace Windows.Web.Http
{
    public interface IHttpContent
    {
        Task<string> ReadAsStringAsync();
        Task WriteToStreamAsync(IRandomAccessStream outputStream);
    }

    public class HttpContent : IHttpContent
    {
        internal HttpContent(NetHttp.HttpContent inner)
        {
            Inner = inner;
        }

        internal NetHttp.HttpContent Inner { get; }

        public Task<string> ReadAsStringAsync()
        {
            return Inner.ReadAsStringAsync();
        }

        public Task WriteToStreamAsync(IRandomAccessStream outputStream)
        {
            return Inner.CopyToAsync(((RandomAccessStream)outputStream).Stream);
        }
    }

    public sealed class HttpFormUrlEncodedContent : HttpContent
    {
        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
            : base(new NetHttp.FormUrlEncodedContent(content))
        {
        }
    }

    public sealed class HttpResponseMessage
    {
        internal HttpResponseMessage(NetHttp.HttpResponseMessage inner)
        {
            IsSuccessStatusCode = inner.IsSuccessStatusCode;
            Content = new HttpContent(inner.Content);
        }

        public bool IsSuccessStatusCode { get; }

        public IHttpContent Content { get; }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly NetHttp.HttpClient _client = new NetHttp.HttpClient();

        public async Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            return new HttpResponseMessage(await _client.GetAsync(uri));
        }

        public async Task<HttpResponseMessage> PostAsync(Uri uri, IHttpContent content)
        {
            // Only content made by this stub's HttpContent types can be posted, unlike Windows,
            // which takes any IHttpContent implementation.
            return new HttpResponseMessage(await _client.PostAsync(uri, ((HttpContent)content).Inner));
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
