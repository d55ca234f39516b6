// Stand-in for the ad server: a small HTTP server on this machine that answers the SDK's endpoints,
// serves the placeholder media and records every request it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class Request
    {
        public string Method { get; init; }
        public string Path { get; init; }
        public string Query { get; init; }
        public string Body { get; init; }
    }

    public sealed class AdServer : IDisposable
    {
        private static readonly string[] OkEndpoints =
        {
            "videoEvent/impression", "videoEvent/viewClick", "videoEvent/bannerClick", "videoStatus/campaign", "sessionTracker/track"
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();
        private readonly string _server;
        private readonly string _apiPath;

        /// <param name="apiUrl">the SDK's DORVILIO_API_URL, such as http://127.0.0.1:8765/index.php/api/</param>
        /// <param name="campaign">the campaign JSON that getVideoStatus answers with</param>
        public AdServer(string apiUrl, string campaign)
        {
            var api = new Uri(apiUrl);
            _server = api.GetLeftPart(UriPartial.Authority);
            _apiPath = api.AbsolutePath;
            _listener.Prefixes.Add(_server + "/");
            Campaign = campaign;
        }

        public static string DefaultCampaignFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, "campaign.json"); }
        }

        /// <summary>
        /// The campaign JSON that getVideoStatus answers with; "{server}" in it stands for this server.
        /// </summary>
        public string Campaign { get; set; }

        public List<Request> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var url = context.Request.Url;
            string body;
            using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            lock (_requests)
            {
                _requests.Add(new Request { Method = context.Request.HttpMethod, Path = url.AbsolutePath, Query = url.Query, Body = body });
            }

            var endpoint = url.AbsolutePath.StartsWith(_apiPath) ? url.AbsolutePath.Substring(_apiPath.Length) : "";
            var media = Path.Combine(AppContext.BaseDirectory, "media", Path.GetFileName(url.AbsolutePath));
            var response = context.Response;
            byte[] answer;
            if (endpoint == "userInfo/register" && context.Request.HttpMethod == "POST")
            {
                answer = Encoding.UTF8.GetBytes("{\"accessKey\":\"" + Guid.NewGuid().ToString("N") + "\"}");
            }
            else if (endpoint == "getVideoStatus")
            {
                answer = Encoding.UTF8.GetBytes(Campaign.Replace("{server}", _server));
            }
            else if (OkEndpoints.Contains(endpoint))
            {
                answer = Encoding.UTF8.GetBytes("{\"status\":\"OK\"}");
            }
            else if (url.AbsolutePath.StartsWith("/media/") && File.Exists(media))
            {
                answer = File.ReadAllBytes(media);
                response.ContentType = url.AbsolutePath.EndsWith(".png") ? "image/png" : "video/mp4";
            }
            else
            {
                response.StatusCode = 404;
                answer = Encoding.UTF8.GetBytes("{\"status\":\"not found\"}");
            }
            response.ContentType ??= "application/json";
            response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
