/*
 * Makes one registration round trip. It posts fields built from the config as a form and reads the
 * JSON answer. The accessKey is stored only when the status is a success and the key is non-empty.
 * A failure, including an answer that is not JSON, is only logged. After that the task always
 * clears the manager's pending flag. It then calls the callback if DorvilioUtils reports the user
 * as registered, which lets StartVideoCaching resume itself.
 */
using System;
using GalriLix.Utils;
using GalriLix.Video;
using Windows.Data.Json;
using Windows.Web.Http;

namespace GalriLix.Tasks
{
    /// <summary>
    /// Registers the user: posts the signed device and user fields and stores the access key that the
    /// server hands out, then calls back with the config.
    /// </summary>
    class SendUserInfoTask
    {
        private readonly string _url;
        private readonly DorvilioConfig _config;
        private readonly Action<DorvilioConfig> _onRegisterCallback;

        public SendUserInfoTask(string url, DorvilioConfig config, Action<DorvilioConfig> onRegisterCallback)
        {
            _url = url;
            _config = config;
            _onRegisterCallback = onRegisterCallback;
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await and finishes later;
        /// callers cannot await it.
        /// </summary>
        public async void Execute()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new HttpFormUrlEncodedContent(DorvilioUtils.GetAsRequestStringDictionary(_config));
                    var response = await client.PostAsync(new Uri(_url), content);
                    var answer = JsonObject.Parse(await response.Content.ReadAsStringAsync());
                    var accessKey = answer.GetStringValueOrEmpty("accessKey");
                    if (response.IsSuccessStatusCode && accessKey.HasAnyValue())
                    {
                        DorvilioUtils.SetAccessKey(accessKey);
                    }
                    else
                    {
                        Logger.Log("registration refused: " + answer.Stringify(), "SendUserInfoTask");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("registration failed: " + e, "SendUserInfoTask");
            }

            VideoCampaignManager.I.IsNetworkTaskPending = false;
            if (DorvilioUtils.IsUserRegistered && _onRegisterCallback != null) _onRegisterCallback(_config);
        }
    }
}
