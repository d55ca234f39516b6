/*
 * Keeps one shared manager that fetches a video campaign, downloads its files and plays it.
 * StartVideoCaching first registers the user when needed, passing itself as the callback. It then
 * sets the pending flag and starts CacheCampaign. CacheCampaign asks getVideoStatus for a
 * campaign, downloads its video and optional banner and verifies them. Only then does it store the
 * campaign and set IsVideoAvailable. PlayVideo hands the stored campaign and the config to a play
 * action. SendUserInfoTask clears the same pending flag after registering. Event and reward calls
 * go through CallVideoEventApi, which only logs the outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalriLix.Enums;
using GalriLix.Storage.Model;
using GalriLix.Utils;
using GalriLix.Video.FollowUpActions;
using Windows.Data.Json;
using Windows.Graphics.Display;
using Windows.UI.Xaml;
using Windows.Web.Http;

namespace GalriLix.Video
{
    /// <summary>
    /// What the host app calls: caches a video campaign from the ad server and plays it. Also sends
    /// the player's events and the reward to the server.
    /// </summary>
    public sealed class VideoCampaignManager
    {
        /// <summary>
        /// One HttpClient serves every request the manager makes.
        /// </summary>
        private readonly HttpClient _client = new HttpClient();

        private VideoCampaign _campaign;

        private VideoCampaignManager()
        {
        }

        /// <summary>
        /// The private constructor leaves this property as the only instance.
        /// </summary>
        public static VideoCampaignManager I { get; } = new VideoCampaignManager();

        /// <summary>
        /// True once a campaign's files are downloaded and verified, until its video is closed.
        /// </summary>
        public bool IsVideoAvailable { get; internal set; }

        internal bool IsNetworkTaskPending { get; set; }

        internal bool IsAdBeingDisplayed { get; set; }

        /// <summary>
        /// Registers the user first when no access key is stored, then fetches a campaign and
        /// downloads its files. Does nothing while a request is out.
        /// </summary>
        public void StartVideoCaching(DorvilioConfig config)
        {
            // A call made while the flag is set is dropped, not queued, so the host must call
            // again later.
            if (IsNetworkTaskPending)
            {
                Logger.Log("a request is already out, not caching now", "StartVideoCaching");
                return;
            }

            var bounds = Window.Current.Bounds;
            var display = DisplayInformation.GetForCurrentView();
            // Screen size and DPI are recorded before either the registration path or the caching
            // path runs.
            DeviceInfo.InitDeviceValues(bounds.Width, bounds.Height, display.RawDpiX, display.RawDpiY);

            if (!DorvilioUtils.IsUserRegistered)
            {
                // Passing StartVideoCaching as the callback means caching restarts with the same
                // config once registration succeeds.
                DorvilioUtils.RegisterUser(config, StartVideoCaching);
                return;
            }

            // Set before the fetch starts so that a call arriving meanwhile is turned away;
            // CacheCampaign clears the flag at its end.
            IsNetworkTaskPending = true;
            CacheCampaign(config);
        }

        /// <summary>
        /// Plays the cached video full screen when one is available and no ad is on screen.
        /// </summary>
        public void PlayVideo(DorvilioConfig config)
        {
            // IsVideoAvailable is false until CacheCampaign stores a campaign, so _campaign is set
            // whenever play goes ahead.
            if (!IsVideoAvailable || IsAdBeingDisplayed)
            {
                Logger.Log("no video available or an ad is on screen, not playing", "PlayVideo");
                return;
            }

            DorvilioActionFactory.CreatePlayVideoAction(new Dictionary<string, object>
            {
                {"config", config},
                {"campaign", _campaign}
            }).Execute();
        }

        private async void CacheCampaign(DorvilioConfig config)
        {
            try
            {
                var url = DorvilioConstants.UrlVideoStatusRestUrl + "?key=" + DorvilioUtils.GetAccessKey() + DorvilioUtils.GetAsRequestString(config);
                var response = await _client.GetAsync(new Uri(url));
                // An answer that is not JSON makes Parse throw. The catch below only logs it, and
                // no folder is deleted.
                var campaign = new VideoCampaign(JsonObject.Parse(await response.Content.ReadAsStringAsync()));

                // The && chain stops at the first failure. An invalid video URL skips every
                // download, and an empty banner source skips only the image step. For example, if
                // the video downloads but the banner returns 404, verification never runs and the
                // else branch deletes the campaign folder.
                if (DorvilioUtils.CheckValidVideoUrl(campaign.FormUrl)
                    && await DownloadAsync(campaign, DownloadType.Ad, campaign.FormUrl)
                    && (!campaign.BannerSource.HasAnyValue() || await DownloadAsync(campaign, DownloadType.Image, campaign.BannerSource))
                    && await CampaignFileUtils.VerifyCampaignFilesAsync(campaign))
                {
                    // The campaign is stored before the flag is set, so a caller that sees
                    // IsVideoAvailable finds a campaign to play.
                    _campaign = campaign;
                    IsVideoAvailable = true;
                    Logger.Log("video cached for campaign with offerId: " + campaign.OfferId, "CacheCampaign");
                }
                else
                {
                    Logger.Log("invalid video url or failed download for campaign with offerId: " + campaign.OfferId, "CacheCampaign");
                    await CampaignFileUtils.DeleteCampaignFolderAsync(campaign.OfferId);
                }
            }
            catch (Exception e)
            {
                Logger.Log("caching failed: " + e, "CacheCampaign");
            }

            // This runs after either branch and after a caught exception, so a failed fetch does
            // not leave the manager refusing later calls.
            IsNetworkTaskPending = false;
        }

        private async Task<bool> DownloadAsync(VideoCampaign campaign, DownloadType downloadType, string url)
        {
            // A non-success status returns false without saving anything. A network error throws
            // instead and reaches CacheCampaign's catch.
            var response = await _client.GetAsync(new Uri(url));
            return response.IsSuccessStatusCode
                && await CampaignFileUtils.SaveCampaignContentToFileAsync(campaign, downloadType, response.Content);
        }

        /// <summary>
        /// Fire-and-forget: callers cannot await it, and a failure or refusal is only logged.
        /// </summary>
        internal async void CallVideoEventApi(string videoEvent, string parameters)
        {
            try
            {
                var response = await _client.GetAsync(new Uri(videoEvent + parameters));
                Logger.Log(videoEvent + (response.IsSuccessStatusCode ? " sent" : " refused"), "CallVideoEventApi");
            }
            catch (Exception e)
            {
                Logger.Log("error calling " + videoEvent + ": " + e, "CallVideoEventApi");
            }
        }

        internal void GratifyUser(DorvilioConfig config, VideoCampaign campaign, VideoStatus videoStatus, double watchTime)
        {
            // The reward goes through the same fire-and-forget path, so the host never learns
            // whether the server accepted it.
            CallVideoEventApi(DorvilioConstants.UrlVideoRestSuccess, DorvilioUtils.NotifyServerParameters(config, campaign, videoStatus, watchTime));
        }
    }
}
