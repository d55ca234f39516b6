/*
 * Runs the SDK's caching path against the AdServer that TestSupport starts, and checks
 * registration, the video status request, downloads into a folder per offer, and verification of
 * cached files. Each test works through the shared VideoCampaignManager.I singleton. It only looks
 * at server requests recorded after its own Server.Requests.Count snapshot. The tests share that
 * singleton, local settings and cache folders, so a caching run first waits until no network task
 * is pending and resets IsVideoAvailable. Other tests check single helpers directly:
 * request-string order, hashed file names, culture-independent number formatting and session
 * counting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using GalriLix.Analytics;
using GalriLix.Enums;
using GalriLix.Storage.Model;
using GalriLix.Utils;
using GalriLix.Video;
using Windows.ApplicationModel;
using Windows.Data.Json;
using Windows.Storage;
using Xunit;
using static GalriLix.Tests.TestSupport;

namespace GalriLix.Tests
{
    public class CachingTests
    {
        [Fact]
        public async Task FirstCachingRegistersTheUserWithASignedFormAndStoresTheKey()
        {
            // Waiting here keeps a register or status request from an earlier test's caching run
            // out of the window counted below.
            await WaitFor(() => !VideoCampaignManager.I.IsNetworkTaskPending);
            // Without a stored access key the SDK treats the user as unregistered, so this run has
            // to register before it asks for a video.
            ApplicationData.Current.LocalSettings.Values.Remove("accessKey");
            var before = Server.Requests.Count;

            Server.Campaign = DefaultCampaign;
            VideoCampaignManager.I.IsVideoAvailable = false;
            // The second call comes while the first may still be running. The Assert.Single checks
            // below then require that only one register and one status request went out.
            VideoCampaignManager.I.StartVideoCaching(Config());
            VideoCampaignManager.I.StartVideoCaching(Config());
            await WaitFor(() => VideoCampaignManager.I.IsVideoAvailable);

            var register = Assert.Single(RequestsSince(before, "/userInfo/register"));
            Assert.Equal("POST", register.Method);
            var form = HttpUtility.ParseQueryString(register.Body);
            Assert.Equal("app-42", form["appId"]);
            Assert.Equal(DeviceInfo.GetDeviceId(), form["device_id"]);
            // The token is rebuilt from the sent form itself, so the timestamp matches: lowercase
            // hex MD5 of device_id, then timestamp, then the config's SecurityKey, joined with no
            // separator. For example, device "d" and timestamp "t" hash the text "dts3cret".
            var signed = Encoding.UTF8.GetBytes(form["device_id"] + form["timestamp"] + "s3cret");
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(signed)), form["token"]);
            Assert.Equal("400", form["swidth"]);
            Assert.Equal("332", form["screen_density_x"]);

            Assert.True(DorvilioUtils.IsUserRegistered);
            var key = DorvilioUtils.GetAccessKey();
            // The status request carries the key stored by registration, which shows that
            // registration finished before the status call was made.
            var status = Assert.Single(RequestsSince(before, "/getVideoStatus"));
            Assert.Equal(key, HttpUtility.ParseQueryString(status.Query)["key"]);
            // The key must also be written to settings.json, in a folder named after the package
            // under local application data.
            var settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Package.Current.Id.Name, "settings.json");
            Assert.Contains(key, File.ReadAllText(settingsFile));
        }

        [Fact]
        public async Task CachingDownloadsVideoAndBannerUnderTheirHashedNames()
        {
            // Deleting offer 1001's folder first means files left by earlier runs can't appear in
            // the listing below.
            await CampaignFileUtils.DeleteCampaignFolderAsync("1001");
            await CacheAsync(DefaultCampaign, Config());

            Assert.True(VideoCampaignManager.I.IsVideoAvailable);
            var folder = (await CampaignFileUtils.GetCampaignFolderAsync("1001")).Path;
            var names = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n);
            // Each expected name is "." plus the lowercase hex MD5 of the full URL plus the URL's
            // extension. Both lists are sorted because Directory.GetFiles gives no order, and
            // Assert.Equal also rejects any extra file.
            var expected = new[] { ServerAddress + "/media/blank.mp4", ServerAddress + "/media/banner.png" }
                .Select(url => "." + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(url))) + Path.GetExtension(url));
            Assert.Equal(expected.OrderBy(n => n), names);
        }

        [Fact]
        public async Task ACampaignWithoutAnMp4Or3gpVideoIsNotCached()
        {
            // With "?v=2" after ".mp4", the test expects the video not to count as mp4, unlike
            // GetHashedFileName below, which still finds ".png" before a query. The offer id 1002
            // keeps this run away from other tests' folders.
            await CacheAsync(DefaultCampaign.Replace("blank.mp4", "blank.mp4?v=2").Replace("1001", "1002"), Config());

            Assert.False(VideoCampaignManager.I.IsVideoAvailable);
            var cache = ApplicationData.Current.LocalCacheFolder.Path;
            Assert.False(Directory.Exists(Path.Combine(cache, ".PVI_1002")));
        }

        [Fact]
        public async Task EventAndRewardCallsCarryTheNotifyParametersInAnyCulture()
        {
            var config = Config();
            var campaign = new VideoCampaign(JsonObject.Parse(DefaultCampaign));
            var before = Server.Requests.Count;
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so 2500 formatted with the current culture would
            // come out as "2,5". The "2.5" expected below needs invariant formatting.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            try
            {
                // The impression goes through CallVideoEventApi with parameters from
                // NotifyServerParameters (incomplete status, zero watch time). The reward goes
                // through GratifyUser.
                VideoCampaignManager.I.CallVideoEventApi(VideoEvents.VideoEventImpression,
                    DorvilioUtils.NotifyServerParameters(config, campaign, VideoStatus.StatusIncomplete, 0));
                VideoCampaignManager.I.GratifyUser(config, campaign, VideoStatus.StatusComplete, 2500);
            }
            finally
            {
                // The culture is restored in finally, so a throw here cannot leave later tests
                // running in de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            // Both calls send asynchronously, so the test polls until each request has arrived
            // once.
            await WaitFor(() => RequestsSince(before, "/videoStatus/campaign").Count == 1
                && RequestsSince(before, "/videoEvent/impression").Count == 1);

            var impression = HttpUtility.ParseQueryString(Assert.Single(RequestsSince(before, "/videoEvent/impression")).Query);
            // The status is sent as the enum member's name, not as a number.
            Assert.Equal("StatusIncomplete", impression["status"]);
            var reward = HttpUtility.ParseQueryString(RequestsSince(before, "/videoStatus/campaign")[0].Query);
            Assert.Equal("StatusComplete", reward["status"]);
            // watch_time is sent in seconds: 2500 becomes 2.5.
            Assert.Equal("2.5", reward["watch_time"]);
            Assert.Equal("1001", reward["offer_id"]);
        }

        [Fact]
        public async Task WatchedVideosAreCountedSavedAndSentAsSessionData()
        {
            var before = Server.Requests.Count;

            // Each call updates the last session stored under "sessionDetails" and posts it to
            // /sessionTracker/track, so two calls produce two track requests.
            SessionManager.IncreaseVideoWatchedCount();
            var first = StoredCurrentSession().TotalVideoWatchedCount;
            SessionManager.IncreaseVideoWatchedCount();

            var session = StoredCurrentSession();
            Assert.Equal(first + 1, session.TotalVideoWatchedCount);
            // The session stays open while it is being counted; EndTime keeps -1.
            Assert.Equal(-1, session.EndTime);
            await WaitFor(() => RequestsSince(before, "/sessionTracker/track").Count == 2);
            var sent = RequestsSince(before, "/sessionTracker/track")
                .Select(r => JsonObject.Parse(HttpUtility.ParseQueryString(r.Query)["session"]));
            // Assert.Contains passes if any posted session has the current id and the final total,
            // which means the second post carries the updated count.
            Assert.Contains(sent, s => s["s_id"].GetString() == session.SessionId.ToString()
                && s["s_tvc"].GetNumber() == session.TotalVideoWatchedCount);
        }

        private static SessionData StoredCurrentSession()
        {
            // Reads the persisted JSON from local settings, so the test sees what was saved rather
            // than an in-memory copy; the last session counts as the current one.
            var stored = JsonObject.Parse(ApplicationData.Current.LocalSettings.Values["sessionDetails"].ToString());
            return SessionDataSerializionUtils.DeserializeSessionDetailsJson(stored).Sessions.Last();
        }

        [Fact]
        public void RequestStringKeepsRequiredFieldsInOrderEvenWhenEmptyAndDropsEmptyOptionalOnes()
        {
            var config = Config();
            config.EmailAddress = "a b@example.org";

            var request = DorvilioUtils.GetAsRequestString(config);

            // A key is the text before the first '='. RemoveEmptyEntries drops empty pieces from a
            // leading, trailing or doubled '&'.
            var keys = request.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')[0]).ToList();
            // The first twelve keys are required and keep this order. advertisingID stays even
            // with an empty value, as the next assert shows.
            Assert.Equal(new[] { "appId", "os_version", "androidID", "app_version", "device_id", "Page", "timestamp",
                "app_bundle_name", "sdk_version", "token", "advertisingID", "limitedTracking" }, keys.Take(12));
            Assert.Contains("&advertisingID=&", request);
            // The space is encoded as %20 (not "+") and "@" as %40. Empty optional fields such as
            // mobile_no and mac_address are left out.
            Assert.Contains("&email_address=a%20b%40example.org", request);
            Assert.DoesNotContain("mobile_no", request);
            Assert.DoesNotContain("mac_address", request);
        }

        [Fact]
        public void HashedFileNameKeepsOnlyTheExtensionOfTheUrlsPath()
        {
            // The hash covers the whole URL, query included. Only the extension comes from the
            // path, so "b.png?v=1.2" gives ".png", and "banner", which has no extension, gives the
            // bare hash.
            Func<string, string> hashed = url => "." + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(url)));
            Assert.Equal(hashed("http://h/v.mp4") + ".mp4", CampaignFileUtils.GetHashedFileName("http://h/v.mp4"));
            Assert.Equal(hashed("http://h.example/b.png?v=1.2") + ".png", CampaignFileUtils.GetHashedFileName("http://h.example/b.png?v=1.2"));
            Assert.Equal(hashed("http://h.example/banner"), CampaignFileUtils.GetHashedFileName("http://h.example/banner"));
        }

        [Fact]
        public async Task AZeroByteVideoFileFailsVerification()
        {
            // Offer id 1003 gets its own folder. An empty file is written at the hashed name that
            // caching would use for the video.
            var campaign = new VideoCampaign(JsonObject.Parse(DefaultCampaign.Replace("1001", "1003")));
            var folder = await CampaignFileUtils.GetCampaignFolderAsync("1003");
            File.WriteAllBytes(Path.Combine(folder.Path, CampaignFileUtils.GetHashedFileName(campaign.FormUrl)), new byte[0]);

            Assert.False(await CampaignFileUtils.VerifyCampaignFilesAsync(campaign));
        }
    }
}
