/*
 * Tests the video player, its follow-up screens and their controls after a real caching run.
 * PlayAsync caches a campaign, puts a Frame showing a plain Page in the window as the host app,
 * calls PlayVideo and waits for the MediaElement to play. Tests then tap, press hardware back,
 * suspend and answer dialogs, and check the Events list from TestSupport, the recorded server
 * requests and what the Frame shows afterwards. Campaign derives variants of the default campaign,
 * each with its own offer id, so every test caches into its own folder. Most tests end by waiting
 * for the host Page to come back, so the next test starts with the player closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using GalriLix.Storage.Model;
using GalriLix.UI;
using GalriLix.Utils;
using GalriLix.Video;
using GalriLix.Video.FollowUpActions;
using Windows.ApplicationModel.Appointments;
using Windows.Data.Json;
using Windows.Networking.Connectivity;
using Windows.Phone.UI.Input;
using Windows.System;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;
using static GalriLix.Tests.TestSupport;

namespace GalriLix.Tests
{
    public class PlayerTests
    {
        private const string Survey = "{\"type\":\"survey\",\"survey_url\":\"https://survey.example/q1\"}";

        /// <summary>
        /// follow_up, skip and back_button are always overwritten, so the defaults give no
        /// follow-up and zero for both flags. banner_source is emptied unless banner is true. The
        /// theories below show how -1, 0 and 1 act.
        /// </summary>
        private static string Campaign(string offerId, bool banner = false, string followUp = "", int skip = 0, int back = 0)
        {
            var jo = JsonObject.Parse(DefaultCampaign);
            jo["offer_id"] = JsonValue.CreateStringValue(offerId);
            if (!banner) jo["banner_source"] = JsonValue.CreateStringValue("");
            jo["follow_up"] = JsonValue.CreateStringValue(followUp);
            jo["skip"] = JsonValue.CreateNumberValue(skip);
            jo["back_button"] = JsonValue.CreateNumberValue(back);
            return jo.Stringify();
        }

        /// <summary>Caches the campaign, then plays it in a Frame that shows the host app's own page.</summary>
        private static async Task<Frame> PlayAsync(string campaign, DorvilioConfig config)
        {
            await CacheAsync(campaign, config);
            Assert.True(VideoCampaignManager.I.IsVideoAvailable);
            var frame = new Frame();
            // The host Page already sits in the Frame, so the player is pushed over it, and
            // closing the player has a page to return to.
            frame.Navigate(typeof(Page));
            Window.Current.Content = frame;
            // Events is cleared after caching, so it holds only the delegate calls from this
            // playback.
            Events.Clear();
            VideoCampaignManager.I.PlayVideo(config);
            // PlayVideo has swapped the Frame's content by the time it returns; only the start of
            // playback needs waiting.
            Assert.IsType<DorvilioVideoPlayer>(frame.Content);
            await WaitFor(() => Control<MediaElement>(frame).CurrentState == MediaElementState.Playing);
            return frame;
        }

        private static T Control<T>(Frame frame)
        {
            // Takes the last child of type T in the current page's root Grid. This works for the
            // player, the banner window and the survey window, and throws if the content is not a
            // Grid.
            return ((Grid)frame.Content.Content).Children.OfType<T>().Last();
        }

        private static Task WaitForHostPage(Frame frame)
        {
            return WaitFor(() => frame.Content.GetType() == typeof(Page));
        }

        [Fact]
        public async Task PlayedToTheEndReportsRewardClosesAndCachesTheNext()
        {
            var config = Config();
            config.AutoCacheVideo = true;
            var before = Server.Requests.Count;
            // skip 1 gives a one-second countdown. AutoCacheVideo is on, so closing the player
            // should start the next caching run.
            var frame = await PlayAsync(Campaign("2001", skip: 1), config);
            // The player is kept here because frame.Content changes once the player closes.
            var player = frame.Content;
            var skipText = Control<TextBlock>(frame);
            // The countdown text reaches zero while the skip button is still collapsed; the button
            // shows up only after the video ends, as checked below.
            await WaitFor(() => skipText.Text == "You can skip this video in 0 seconds");
            Assert.Equal(Visibility.Collapsed, Control<Button>(frame).Visibility);

            await WaitFor(() => Events.Contains("closed"));

            Assert.Equal(new[] { "displayed", "completed", "closed" }, Events);
            Assert.Equal(Visibility.Visible, ((Grid)player.Content).Children.OfType<Button>().Single().Visibility);
            // The progress bar is near full when the video has played to the end.
            Assert.True(((Grid)player.Content).Children.OfType<DorvilioProgressBar>().Single().Value > 0.9);
            Assert.Single(RequestsSince(before, "/videoEvent/impression"));
            var reward = HttpUtility.ParseQueryString(Assert.Single(RequestsSince(before, "/videoStatus/campaign")).Query);
            Assert.Equal("StatusComplete", reward["status"]);
            Assert.Equal("2001", reward["offer_id"]);
            await WaitFor(() => RequestsSince(before, "/sessionTracker/track").Count == 1);
            await WaitForHostPage(frame);
            // Two status requests: one from the caching run in PlayAsync, one from caching the
            // next video after close.
            await WaitFor(() => RequestsSince(before, "/getVideoStatus").Count == 2);
        }

        [Fact]
        public async Task SkipWithoutIncentiveClosesAtOnce()
        {
            var config = Config();
            config.Incentivised = false;
            var frame = await PlayAsync(Campaign("2002"), config);
            await WaitFor(() => Control<Button>(frame).Visibility == Visibility.Visible);

            // Without incentive a tap skips at once. Events are checked right after the tap, with
            // no waiting.
            Control<Button>(frame).Tap();

            Assert.Equal(new[] { "displayed", "skipped", "closed" }, Events);
            await WaitForHostPage(frame);
        }

        [Fact]
        public async Task IncentivisedSkipAsksWithTheConfiguredLabels()
        {
            var config = Config();
            config.VideoSkipConfirmMessage = "Skip and lose the reward?";
            config.VideoSkipYesLabel = "Sure";
            config.VideoSkipNoLabel = "Keep watching";
            var frame = await PlayAsync(Campaign("2003"), config);
            var video = Control<MediaElement>(frame);
            await WaitFor(() => Control<Button>(frame).Visibility == Visibility.Visible);

            // With Incentivised as Config() leaves it, a tap pauses the video and shows the
            // configured message. The buttons come in order: the yes label, then the no label.
            Control<Button>(frame).Tap();
            Assert.Equal(MediaElementState.Paused, video.CurrentState);
            Assert.Equal("Skip and lose the reward?", MessageDialog.Showing.Content);
            Assert.Equal(new[] { "Sure", "Keep watching" }, MessageDialog.Showing.Commands.Select(c => c.Label));
            // Choosing the no label resumes playback; the second tap followed by the yes label
            // skips and closes.
            MessageDialog.Showing.Choose("Keep watching");
            Assert.Equal(MediaElementState.Playing, video.CurrentState);

            Control<Button>(frame).Tap();
            MessageDialog.Showing.Choose("Sure");
            Assert.Equal(new[] { "displayed", "skipped", "closed" }, Events);
            await WaitForHostPage(frame);
        }

        [Fact]
        public async Task SuspendPausesResumePlaysTapOpensTheClickUrlAndBackCloses()
        {
            var before = Server.Requests.Count;
            var frame = await PlayAsync(Campaign("2004"), Config());
            var video = Control<MediaElement>(frame);

            // Suspend pauses the video and Resume starts it again.
            Application.Current.Suspend();
            Assert.Equal(MediaElementState.Paused, video.CurrentState);
            Application.Current.Resume();
            Assert.Equal(MediaElementState.Playing, video.CurrentState);

            // A tap on the video records a viewClick and opens the campaign's click URL.
            video.Tap();
            await WaitFor(() => RequestsSince(before, "/videoEvent/viewClick").Count == 1);
            Assert.Equal(new Uri("https://advertiser.example/video"), Launcher.Opened.Last());

            // The back press closes the player and reports it as closed by back.
            HardwareButtons.PressBack();
            Assert.Equal("closed by back", Events.Last());
            await WaitForHostPage(frame);
        }

        /// <summary>
        /// Rows: a campaign flag of -1 blocks back even though the config allows it; 1 allows it
        /// even though the config disables it; 0 defers to the config, which disables it.
        /// </summary>
        [Theory]
        [InlineData(-1, false, false)]
        [InlineData(1, true, true)]
        [InlineData(0, true, false)]
        public async Task BackKeyFollowsTheCampaignFlagThenTheConfig(int flag, bool disabledInConfig, bool closes)
        {
            var config = Config();
            config.BackButtonDisabled = disabledInConfig;
            config.Incentivised = false;
            var frame = await PlayAsync(Campaign("2005", back: flag), config);

            // PressBack is expected to report true in every row, including the rows where the
            // player stays open.
            Assert.True(HardwareButtons.PressBack());

            Assert.Equal(closes, Events.Contains("closed by back"));
            // When back is blocked, the non-incentivised skip closes the player, so the test still
            // ends on the host page.
            if (!closes)
            {
                Assert.IsType<DorvilioVideoPlayer>(frame.Content);
                await WaitFor(() => Control<Button>(frame).Visibility == Visibility.Visible);
                Control<Button>(frame).Tap();
            }
            await WaitForHostPage(frame);
        }

        [Fact]
        public async Task AFileWithoutAMovieHeaderIsDeletedAndThePlayerCloses()
        {
            var campaign = Campaign("2006");
            await CacheAsync(campaign, Config());
            var folder = (await CampaignFileUtils.GetCampaignFolderAsync("2006")).Path;
            // Replacing "{server}" in the served campaign gives the same video URL the SDK
            // downloaded, so the file name below matches the cached video.
            var video = new VideoCampaign(JsonObject.Parse(Server.Campaign.Replace("{server}", ServerAddress)));
            // After a normal caching run, the cached video is overwritten with text that is not a
            // movie.
            File.WriteAllText(Path.Combine(folder, CampaignFileUtils.GetHashedFileName(video.FormUrl)), "not a movie");
            var frame = new Frame();
            frame.Navigate(typeof(Page));
            Window.Current.Content = frame;
            Events.Clear();

            // PlayVideo is called directly rather than through PlayAsync, because this
            // MediaElement never reaches Playing.
            VideoCampaignManager.I.PlayVideo(Config());

            await WaitFor(() => Events.Contains("closed"));
            // The whole campaign folder is removed, not just the bad file.
            Assert.False(Directory.Exists(folder));
            await WaitForHostPage(frame);
        }

        [Fact]
        public async Task BannerFollowUpShowsTheBannerAndItsTapOpensTheBannerClickUrl()
        {
            var before = Server.Requests.Count;
            var frame = await PlayAsync(Campaign("2007", banner: true), Config());

            // With a banner, the player hands over to DorvilioBannerWindow once the video ends.
            await WaitFor(() => frame.Content is DorvilioBannerWindow);
            var banner = Control<Image>(frame);
            await WaitFor(() => banner.Source != null);
            // The image is loaded from the cached ".png" file.
            Assert.EndsWith(".png", ((BitmapImage)banner.Source).UriSource.AbsolutePath);
            // A tap records a bannerClick, opens the banner click URL and returns to the host
            // Page.
            banner.Tap();

            await WaitFor(() => RequestsSince(before, "/videoEvent/bannerClick").Count == 1);
            Assert.Equal(new Uri("https://advertiser.example/banner"), Launcher.Opened.Last());
            Assert.Equal(typeof(Page), frame.Content.GetType());
        }

        [Fact]
        public async Task SurveyFollowUpShowsTheSurveyAfterTheBannersTap()
        {
            var frame = await PlayAsync(Campaign("2008", banner: true, followUp: Survey), Config());
            await WaitFor(() => frame.Content is DorvilioBannerWindow);

            // With a survey follow-up, the banner tap opens DorvilioSurveyWindow instead of the
            // click URL.
            Control<Image>(frame).Tap();

            Assert.IsType<DorvilioSurveyWindow>(frame.Content);
            Assert.Equal(new Uri("https://survey.example/q1"), Control<WebView>(frame).Source);
            // The survey window's button goes straight back to the host Page.
            Control<Button>(frame).Tap();
            Assert.Equal(typeof(Page), frame.Content.GetType());
        }

        [Fact]
        public async Task CalendarFollowUpOffersTheAppointmentFromTheJsonAndNoneWhenAFieldIsMissing()
        {
            var followUp = "{\"type\":\"calendar\",\"title\":\"Launch\",\"description\":\"Live show\",\"frequency\":\"WEEKLY\","
                + "\"frequency_count\":\"2\",\"start_time\":\"2027-01-05T18:00:00+00:00\",\"end_time\":\"2027-03-02T19:00:00+00:00\"}";
            // The count is taken before both runs, so the final check also shows that the first
            // run added nothing.
            var shown = AppointmentManager.Shown.Count;
            // Renaming end_time to "until" leaves a required field missing, so this run must offer
            // no appointment.
            var frame = await PlayAsync(Campaign("2009", followUp: followUp.Replace("end_time", "until")), Config());
            await WaitForHostPage(frame);

            await PlayAsync(Campaign("2009", followUp: followUp), Config());

            await WaitFor(() => AppointmentManager.Shown.Count == shown + 1);

            Assert.Equal(shown + 1, AppointmentManager.Shown.Count);
            var appointment = AppointmentManager.Shown.Last();
            Assert.Equal("Launch", appointment.Subject);
            Assert.Equal("Live show", appointment.Details);
            // "WEEKLY" maps to Weekly and the string "2" to Interval 2. end_time becomes the
            // recurrence's Until, not the appointment's end.
            Assert.Equal(AppointmentRecurrenceUnit.Weekly, appointment.Recurrence.Unit);
            Assert.Equal(2u, appointment.Recurrence.Interval);
            Assert.Equal(DateTimeOffset.Parse("2027-01-05T18:00:00Z"), appointment.StartTime);
            Assert.Equal(DateTimeOffset.Parse("2027-03-02T19:00:00Z"), appointment.Recurrence.Until);
        }

        [Fact]
        public async Task DefaultSkipTimeDelaysTheSkipButtonWhenTheCampaignGivesNone()
        {
            var config = Config();
            // The campaign gives skip 0, so the config's one-second DefaultSkipTime sets the
            // countdown.
            config.DefaultSkipTime = 1;
            config.Incentivised = false;
            var frame = await PlayAsync(Campaign("2010"), config);

            await WaitFor(() => Control<TextBlock>(frame).Text == "You can skip this video in 0 seconds");
            Assert.Equal(Visibility.Collapsed, Control<Button>(frame).Visibility);
            await WaitFor(() => Control<Button>(frame).Visibility == Visibility.Visible);
            Control<Button>(frame).Tap();
        }

        [Theory]
        [InlineData(-1, true)]
        [InlineData(1, false)]
        public async Task SkippingTurnedOffByTheCampaignOrTheConfigShowsNoSkipControls(int skip, bool skipEnabled)
        {
            var config = Config();
            config.SkipEnabled = skipEnabled;
            var frame = await PlayAsync(Campaign("2011", skip: skip), config);
            var skipText = Control<TextBlock>(frame);
            var skipButton = Control<Button>(frame);

            await WaitFor(() => Events.Contains("closed"));

            // The skip text is never set and both controls stay collapsed, even after the video
            // ends.
            Assert.Null(skipText.Text);
            Assert.Equal(Visibility.Collapsed, skipText.Visibility);
            Assert.Equal(Visibility.Collapsed, skipButton.Visibility);
        }

        [Fact]
        public async Task WithoutANetworkProfileTheVideoStillPlaysAndReportsItsReward()
        {
            var before = Server.Requests.Count;
            await PlayAsync(Campaign("2013"), Config());
            // Airplane mode is switched on while the video plays. It is reset in finally so later
            // tests have a network profile again.
            NetworkInformation.AirplaneMode = true;

            try
            {
                await WaitFor(() => Events.Contains("closed"));
            }
            finally
            {
                NetworkInformation.AirplaneMode = false;
            }
            Assert.Equal(new[] { "displayed", "completed", "closed" }, Events);
            var reward = Assert.Single(RequestsSince(before, "/videoStatus/campaign"));
            // Without a network profile the reward still goes out, but carrier_name is left out of
            // it.
            Assert.DoesNotContain("carrier_name", reward.Query);
        }

        [Fact]
        public void FactoryChoosesTheFollowUpFromBannerAndType()
        {
            Func<bool, string, IFollowUpAction> create = (banner, followUp) => DorvilioActionFactory.CreateFollowUpAction(
                new Dictionary<string, object>
                {
                    {"campaign", new VideoCampaign(JsonObject.Parse(Campaign("2012", banner, followUp)))},
                    {"config", Config()}, {"parentAction", null}
                });

            // A banner with no follow-up gives ShowBannerAction; a banner with a survey gives
            // ShowSurveyAction.
            Assert.IsType<ShowBannerAction>(create(true, ""));
            Assert.IsType<ShowSurveyAction>(create(true, Survey));
            // A calendar follow-up works without a banner. With neither a banner nor a follow-up,
            // the factory returns null.
            Assert.IsType<AddCalendarEventAction>(create(false, "{\"type\":\"calendar\"}"));
            Assert.Null(create(false, ""));
            // The test expects type matching to be case-sensitive: "Survey" gives null.
            Assert.Null(create(true, "{\"type\":\"Survey\"}"));
        }
    }
}
