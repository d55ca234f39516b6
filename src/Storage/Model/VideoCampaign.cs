/*
 * Turns one parsed getVideoStatus answer into a campaign record. Every string field is read with
 * GetStringValueOrEmpty, so a missing key or a non-string value gives an empty string. The three
 * numbers go through GetInt, which gives 0 in the same cases. A campaign therefore builds from any
 * parsed object, even an error answer. Callers judge it by its fields, as CacheCampaign does with
 * FormUrl and BannerSource before downloading them.
 */
using GalriLix.Utils;
using Windows.Data.Json;

namespace GalriLix.Storage.Model
{
    /// <summary>
    /// One video ad as the getVideoStatus endpoint describes it.
    /// </summary>
    class VideoCampaign
    {
        public VideoCampaign(JsonObject jo)
        {
            OfferId = jo.GetStringValueOrEmpty("offer_id");
            CampaignId = jo.GetStringValueOrEmpty("campaign_id");
            TrackId = jo.GetStringValueOrEmpty("track_id");
            AdId = jo.GetStringValueOrEmpty("ad_id");
            ContentTargetingId = jo.GetStringValueOrEmpty("ctid");
            VideoTime = jo.GetStringValueOrEmpty("video_time");
            FormUrl = jo.GetStringValueOrEmpty("form_url");
            VideoClickUrl = jo.GetStringValueOrEmpty("video_click_url");
            BannerSource = jo.GetStringValueOrEmpty("banner_source");
            BannerClickUrl = jo.GetStringValueOrEmpty("banner_click_url");
            FollowUpJson = jo.GetStringValueOrEmpty("follow_up");
            Vc = GetInt(jo, "vc");
            Skip = GetInt(jo, "skip");
            BackButtonDisableFlag = GetInt(jo, "back_button");
        }

        public string OfferId { get; private set; }
        public string CampaignId { get; private set; }
        public string TrackId { get; private set; }
        public string AdId { get; private set; }
        public string ContentTargetingId { get; private set; }
        public string VideoTime { get; private set; }
        public string FormUrl { get; private set; }
        public string VideoClickUrl { get; private set; }
        public string BannerSource { get; private set; }
        public string BannerClickUrl { get; private set; }
        public string FollowUpJson { get; private set; }
        public int Vc { get; private set; }

        /// <summary>
        /// Seconds before the video can be skipped; 0 takes the config's default, -1 turns skipping off.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// -1 disables the back key during the video, 1 enables it, anything else follows the config.
        /// </summary>
        public int BackButtonDisableFlag { get; private set; }

        private static int GetInt(JsonObject jo, string key)
        {
            IJsonValue value;
            // The cast truncates toward zero, so 4.9 becomes 4 and -1.5 becomes -1. A string such
            // as "5" is not a Number and gives 0.
            return jo.TryGetValue(key, out value) && value.ValueType == JsonValueType.Number ? (int)value.GetNumber() : 0;
        }
    }
}
