using System;
using System.Text;
using GalriLix.Utils;
using GalriLix.Video;
using Windows.Data.Json;
using Windows.Storage;

namespace GalriLix.Analytics
{
    /// <summary>
    /// Counts what happens in the current app session, keeps all sessions' details in local settings
    /// between starts, and reports the current session to the sessionTracker endpoint.
    /// </summary>
    static class SessionManager
    {
        private const string SessionDetailsKey = "sessionDetails";

        private static SessionDetails _sessionDetails;

        private static SessionData _currentSession;

        public static void IncreaseVideoWatchedCount()
        {
            var session = GetCurrentSession();
            session.TotalVideoWatchedCount++;
            session.LastActivityTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ApplicationData.Current.LocalSettings.Values[SessionDetailsKey] = _sessionDetails.SerializeSessionDetailsJson().Stringify();

            var sb = new StringBuilder("?");
            sb.AppendRequestParam("key=", DorvilioUtils.GetAccessKey());
            sb.AppendRequestParam("&session=", session.GetSessionDataJson().Stringify());
            VideoCampaignManager.I.CallVideoEventApi(DorvilioConstants.UrlVideoSession, sb.ToString());
        }

        /// <summary>
        /// On first use the stored details are read back and a new session is opened.
        /// </summary>
        private static SessionData GetCurrentSession()
        {
            if (_currentSession != null) return _currentSession;

            var values = ApplicationData.Current.LocalSettings.Values;
            JsonObject jo;
            if (values.ContainsKey(SessionDetailsKey) && JsonObject.TryParse(values[SessionDetailsKey].ToString(), out jo))
            {
                _sessionDetails = SessionDataSerializionUtils.DeserializeSessionDetailsJson(jo);
            }
            if (_sessionDetails == null || _sessionDetails.Sessions == null) _sessionDetails = new SessionDetails();

            _currentSession = new SessionData();
            _sessionDetails.Sessions.Add(_currentSession);
            return _currentSession;
        }
    }
}
