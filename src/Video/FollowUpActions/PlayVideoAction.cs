/*
 * Runs one video ad from a cached file. Execute navigates the root Frame to DorvilioVideoPlayer
 * with this instance, and the page then hands over its controls through BindControls and calls
 * InitAndPlayVideo, which settles the skip delay, creates the timer and opens the file. From there
 * the MediaElement events drive the flow: entering Playing starts a 100 ms timer that moves the
 * progress bar, the remaining-time label and the skip countdown. Ending, failing, skipping and a
 * back press each lead to ClosePlayer, which navigates back. _videoStatus goes out with every
 * server event, and a completed video hands off to a follow-up action whose click and close
 * callbacks come back here.
 */
using GalriLix.Analytics;
using GalriLix.Delegates;
using GalriLix.Enums;
using GalriLix.Storage.Model;
using GalriLix.UI;
using GalriLix.Utils;
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.ViewManagement;

namespace GalriLix.Video.FollowUpActions
{
    /// <summary>
    /// Plays one video campaign on DorvilioVideoPlayer. That page calls BindControls and then
    /// InitAndPlayVideo on this instance, which it receives as "videoAction".
    /// </summary>
    internal class PlayVideoAction : IFollowUpAction
    {
        /// <summary>
        /// Timer period in milliseconds; it is also the amount taken off the skip countdown on each
        /// tick.
        /// </summary>
        private const int Interval = 100;

        private DispatcherTimer _timer;

        /// <summary>
        /// Milliseconds left before the skip button appears, counted down by ticks rather than read
        /// from the playback position.
        /// </summary>
        private float _skipEnableTime;

        /// <summary>
        /// Set only after the video completes; OnClickCallback checks whether it is a banner.
        /// </summary>
        private IFollowUpAction _followUpAction;

        private readonly DorvilioConfig _config;

        private readonly VideoCampaign _campaign;

        private bool _shouldSkip;

        /// <summary>
        /// Reported with every server event and with the gratification call, so it must be updated
        /// before those calls are made.
        /// </summary>
        private VideoStatus _videoStatus;

        private bool _shouldContinuePlayback;

        private Page _containerPage;

        private MediaElement _mediaElement;

        private Button _skipButton;

        private TextBlock _skipTextBlock;

        private IDorvilioProgressBar _progressBar;

        /// <summary>
        /// A missing "config" or "campaign" key throws KeyNotFoundException, and a value of another
        /// type throws InvalidCastException.
        /// </summary>
        public PlayVideoAction(Dictionary<string, object> param)
        {
            _config = (DorvilioConfig)param["config"];
            _campaign = (VideoCampaign)param["campaign"];
        }

        public async void Execute()
        {
            Logger.Log("attempting to start video-player...", "Execute");

            var parameters = new Dictionary<string, object>();
            parameters.Add("videoAction", this);

            // Frame navigation has to happen on the UI thread, so it is posted to the main view's
            // dispatcher.
            CoreDispatcher dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                Frame frame = Window.Current.Content as Frame;
                Logger.Log("root window retrived!", "Execute");
                // If the window content is not a Frame, nothing is shown and no error is raised.
                if (frame != null)
                    frame.Navigate(typeof(DorvilioVideoPlayer), parameters);
            });
        }

        /// <summary>
        /// Must be called before InitAndPlayVideo, because StartPlayback and every handler use
        /// these controls.
        /// </summary>
        public void BindControls(Page containerPage, MediaElement mediaElement, Button skipButton, TextBlock skipTextBlock, IDorvilioProgressBar progressBar)
        {
            _containerPage = containerPage;
            _mediaElement = mediaElement;
            _skipButton = skipButton;
            _skipTextBlock = skipTextBlock;
            _progressBar = progressBar;

            //bind event-handlers for application suspend and resume
            Application.Current.Resuming += OnApplicationResumes;
            Application.Current.Suspending += OnApplicationSuspends;

            //bind event-handlers for container-page(page) and media-player(screen)
            _containerPage.Loaded += OnLoadedDorvilioVideoPlayer;
            _containerPage.Unloaded += OnUnloadedDorvilioVideoPlayer;

            // AutoPlay starts the video as soon as the source opens; the explicit Play call in
            // StartPlayback is a second request for the same thing.
            _mediaElement.AutoPlay = true;
            _mediaElement.IsDoubleTapEnabled = false;
            _mediaElement.IsHoldingEnabled = false;
            _mediaElement.IsRightTapEnabled = false;

            _mediaElement.MediaOpened += OnVideoPlayerMediaOpened;
            _mediaElement.MediaEnded += OnVideoPlayerMediaEnded;
            _mediaElement.MediaFailed += OnVideoPlayerMediaFailed;
            _mediaElement.CurrentStateChanged += OnVideoPlayerCurrentStateChanged;
            _mediaElement.PointerReleased += OnPointerReleased;

            _skipButton.Click += OnVideoSkipClick;
            // The button stays hidden until UpdateSkipTime shows it once the countdown reaches
            // zero.
            _skipButton.Visibility = Visibility.Collapsed;
        }

        public void InitAndPlayVideo()
        {
            var videoFileName = CampaignFileUtils.GetHashedFileName(_campaign.FormUrl);
            Logger.Log("video url is " + videoFileName, "InitAndPlayVideo");

            _videoStatus = VideoStatus.StatusIncomplete;
            Logger.Log("video skip time in campaign is " + _campaign.Skip, "InitAndPlayVideo");

            _shouldSkip = _config.SkipEnabled;
            // Skip works this way: 0 takes the config default if that is positive (for example,
            // default 5 gives 5 s), -1 disables skipping with no delay, and any other value is
            // kept. These rules change the campaign object itself.
            if (_campaign.Skip == 0 && _config.DefaultSkipTime > 0)
            {
                _campaign.Skip = _config.DefaultSkipTime;
                Logger.Log("video skip time is set to default skip time: " + _campaign.Skip, "InitAndPlayVideo");
            }
            else if (_campaign.Skip == -1)
            {
                _campaign.Skip = 0;
                _shouldSkip = false;
            }

            // The timer is only created here; it starts when the player reports the Playing state.
            InitTimer();
            StartPlayback(videoFileName);
        }

        public async void StartPlayback(string videoFileName)
        {
            Logger.Log("starting playback video file " + videoFileName + " ...", "StartPlayback");
            try
            {
                // The file is looked up in the offer's folder by the hashed FormUrl name, so the
                // video must already be cached there.
                var campaignFolder = await CampaignFileUtils.GetCampaignFolderAsync(_campaign.OfferId);
                var file = await campaignFolder.GetFileAsync(videoFileName);
                var videoStream = await file.OpenAsync(FileAccessMode.Read);

                Logger.Log("file detected at: " + file.Path, "StartPlayback");
                _mediaElement.SetSource(videoStream, file.ContentType);
                _mediaElement.Play();
                VideoCampaignManager.I.IsAdBeingDisplayed = true;
            }
            catch (Exception ex)
            {
                Logger.Log("Playback Failed: " + ex, "StartPlayback");
                // A missing folder or file, or an error while opening it, closes the player
                // without raising any video event other than closed.
                ClosePlayer(false);
            }
        }

        private void OnVideoPlayerMediaOpened(object sender, RoutedEventArgs e)
        {
            Logger.Log("video media loaded, playing it! video duration: " + _mediaElement.NaturalDuration, "OnVideoPlayerMediaOpened");

            // The delay is converted to milliseconds, with negatives clamped to 0; for example,
            // Skip 5 gives 5000, which takes 50 ticks of 100 ms to reach zero.
            _skipEnableTime = Math.Max(0, _campaign.Skip) * 1000;
            VideoCampaignManager.I.CallVideoEventApi(VideoEvents.VideoEventImpression, DorvilioUtils.NotifyServerParameters(_config, _campaign, _videoStatus, _mediaElement.Position.TotalMilliseconds));
            VideoCampaignDelegate.InvokeVideoDisplayedEvent();
        }

        private void OnVideoPlayerMediaEnded(object sender, RoutedEventArgs e)
        {
            Logger.Log("video playback ended!", "OnVideoPlayerMediaEnded");
            // The status is set to complete before gratifying, so the server call receives
            // StatusComplete.
            _videoStatus = VideoStatus.StatusComplete;
            SessionManager.IncreaseVideoWatchedCount();
            VideoCampaignManager.I.GratifyUser(_config, _campaign, _videoStatus, _mediaElement.Position.TotalMilliseconds);
            VideoCampaignDelegate.InvokeVideoCompletedEvent();

            // The player is closed before the follow-up is built, so the follow-up runs after the
            // back navigation has been started.
            ClosePlayer(false);

            var param = new Dictionary<string, object>();
            param["config"] = _config;
            param["campaign"] = _campaign;
            // The follow-up gets this instance as its parent, which is how OnClickCallback and
            // OnCloseCallback come to be called.
            param["parentAction"] = this;
            _followUpAction = DorvilioActionFactory.CreateFollowUpAction(param);
            if (_followUpAction != null) _followUpAction.Execute();
        }

        private async void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            Logger.Log("tap detected during video playback! checking for video-click-url to open it...", "OnPointerReleased");
            if (string.IsNullOrEmpty(_campaign.VideoClickUrl))
            {
                Logger.Log("No video-click-url mentioned!", "OnPointerReleased");
                return;
            }

            Logger.Log("video-click-url found! opening it...", "OnPointerReleased");
            // Pausing also stops the timer through the state-change handler. Nothing here resumes
            // playback; only the resume handler does so after a suspend.
            _mediaElement.Pause();
            await Launcher.LaunchUriAsync(new Uri(_campaign.VideoClickUrl));
            // The click event is sent only after the launch call has completed.
            VideoCampaignManager.I.CallVideoEventApi(VideoEvents.VideoEventViewClick, DorvilioUtils.NotifyServerParameters(_config, _campaign, _videoStatus, _mediaElement.Position.TotalMilliseconds));
        }

        private async void OnVideoPlayerMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            //video failed playing! dismiss the player
            Logger.Log("error playing video media, try again later!", "OnVideoPlayerMediaFailed");

            if (_mediaElement.CurrentState == MediaElementState.Playing) _mediaElement.Stop();

            //since, video playback failed delete the assets
            await CampaignFileUtils.DeleteCampaignFolderAsync(_campaign.OfferId);

            ClosePlayer(false);
        }

        private void OnVideoPlayerCurrentStateChanged(object sender, RoutedEventArgs e)
        {
            Logger.Log("video player state changed to: " + _mediaElement.CurrentState, "OnVideoPlayerCurrentStateChanged");
            // Only Playing, Paused and Stopped change the timer; buffering and opening states
            // leave it as it is.
            switch (_mediaElement.CurrentState)
            {
                case MediaElementState.Playing:
                    StartTimer();
                    break;
                case MediaElementState.Paused:
                    StopTimer();
                    break;
                case MediaElementState.Stopped:
                    StopTimer();
                    break;
            }
        }

        private async void OnVideoSkipClick(object sender, RoutedEventArgs e)
        {
            Logger.Log("video skip requested! Confirmation required in case of incentivised video.", "OnVideoSkipClick");

            // An incentivised video is paused while the dialog asks for confirmation, and that
            // pause also freezes the skip countdown; a non-incentivised video is skipped straight
            // away.
            if (_config.Incentivised)
            {
                _mediaElement.Pause();

                var msg = new MessageDialog(_config.VideoSkipConfirmMessage);

                msg.Commands.Add(new UICommand(_config.VideoSkipYesLabel, ConfimationHandler));
                msg.Commands.Add(new UICommand(_config.VideoSkipNoLabel, ConfimationHandler));
                await msg.ShowAsync();
            }
            else
            {
                _mediaElement.Stop();
                _videoStatus = VideoStatus.StatusSkipped;
                VideoCampaignDelegate.InvokeVideoSkippedEvent();
                ClosePlayer(false);
            }
        }

        private void ConfimationHandler(IUICommand command)
        {
            // The chosen label is matched against the configured skip labels, so any wording works.
            if (command.Label == _config.VideoSkipYesLabel)
            {
                _mediaElement.Stop();
                _videoStatus = VideoStatus.StatusSkipped;
                VideoCampaignDelegate.InvokeVideoSkippedEvent();
                ClosePlayer(false);
            }
            else if (command.Label == _config.VideoSkipNoLabel)
            {
                _mediaElement.Play();
            }
        }

        private void OnApplicationSuspends(object sender, SuspendingEventArgs suspendingEventArgs)
        {
            Logger.Log("application suspending...", "OnApplicationSuspends");

            // Any video that can pause is marked to play on at resume, also one the user paused to
            // open the click URL, so it goes on when the user comes back.
            if (_mediaElement.CanPause)
            {
                _mediaElement.Pause();
                _shouldContinuePlayback = true;
            }
        }

        private void OnApplicationResumes(object sender, object o)
        {
            Logger.Log("application resuming...", "OnApplicationResumes");
            // Both conditions must hold, so a video the user paused without a suspend stays paused
            // on resume.
            if (_mediaElement.CurrentState == MediaElementState.Paused && _shouldContinuePlayback)
            {
                _mediaElement.Play();
                _shouldContinuePlayback = false;
            }
        }

        private async void OnLoadedDorvilioVideoPlayer(object sender, RoutedEventArgs e)
        {
            StatusBar statusbar = StatusBar.GetForCurrentView();
            // The status bar is hidden while the player page is shown and restored on unload.
            await statusbar.HideAsync();

            HardwareButtons.BackPressed += OnHarwareButtonsBackPressed;
            Logger.Log("dorvilio video player loaded!", "OnLoadedDorvilioVideoPlayer");
        }

        private async void OnUnloadedDorvilioVideoPlayer(object sender, RoutedEventArgs e)
        {
            StatusBar statusbar = StatusBar.GetForCurrentView();
            await statusbar.ShowAsync();
            HardwareButtons.BackPressed -= OnHarwareButtonsBackPressed;
            // Only the back button and application handlers are detached here; the page and media
            // handlers attached in BindControls stay in place.
            Application.Current.Resuming -= OnApplicationResumes;
            Application.Current.Suspending -= OnApplicationSuspends;
            Logger.Log("dorvilio video player unloaded!", "OnUnloadedDorvilioVideoPlayer");
        }

        private void OnHarwareButtonsBackPressed(object sender, BackPressedEventArgs e)
        {
            Logger.Log("hardware backpress detected!", "OnHarwareButtonsBackPressed");
            // Handled either way, so the phone neither leaves the app nor goes back a second time.
            e.Handled = true;
            if (!IsBackPressDisabled(_campaign.BackButtonDisableFlag, _config.BackButtonDisabled))
                ClosePlayer(true);
            else
                Logger.Log("back-button-press is disabled!", "OnHarwareButtonsBackPressed");
        }

        /// <summary>
        /// Flag -1 always disables the back button and 1 always allows it. 0, like any other value,
        /// falls back to the config; for example, flag 2 with BackButtonDisabled true blocks the
        /// back press.
        /// </summary>
        private static bool IsBackPressDisabled(int flag, bool disabledInConfig)
        {
            switch (flag)
            {
                case -1:
                    return true;
                case 1:
                    return false;
                case 0:
                    return disabledInConfig;
                default:
                    return disabledInConfig;
            }
        }

        private void InitTimer()
        {
            _timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, Interval) };
        }

        private void StartTimer()
        {
            if (_timer == null) return;
            // The Tick handler is removed before it is added, so Playing can follow Playing or
            // Paused without the handler being attached more than once.
            _timer.Tick -= OnTimerTick;
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer == null) return;
            // Removing the handler as well as stopping the timer means that no tick already queued
            // can update the UI after a pause.
            _timer.Tick -= OnTimerTick;
            _timer.Stop();
        }

        private void OnTimerTick(object sender, object e)
        {
            if (_timer == null) return;

            UpdateSkipTime();

            // Both values are in milliseconds, so the ratio is a fraction: 15000 of 30000 gives
            // 0.5.
            var currentPos = _mediaElement.Position.TotalMilliseconds;
            var totalDuration = _mediaElement.NaturalDuration.TimeSpan.TotalMilliseconds;
            Logger.Log("playing... current position: " + currentPos/1000 + " / " + totalDuration/1000, "OnTimerTick");

            var playbackPercentage = currentPos/totalDuration;
            _progressBar.Value = playbackPercentage;

            // A position past 101% of the duration while the player is still Playing is treated as
            // the end of the video and runs the normal completion path.
            if (playbackPercentage > 1.01 && _mediaElement.CurrentState == MediaElementState.Playing)
            {
                StopTimer();
                _mediaElement.Stop();
                OnVideoPlayerMediaEnded(null, null);
            }

            // The remaining time is truncated to whole seconds; 30000 - 12500 = 17500 ms shows as
            // 17.
            long timeLeft = ((long)(totalDuration - currentPos)) / 1000;

            _progressBar.UpdateLabel(timeLeft.ToString());
        }

        private void UpdateSkipTime()
        {
            // With skipping disabled, both skip controls stay hidden whatever the delay. Once the
            // delay runs out while skipping is enabled, the button is shown instead.
            if (!_shouldSkip)
            {
                _skipTextBlock.Visibility = Visibility.Collapsed;
                _skipButton.Visibility = Visibility.Collapsed;
                return;
            }

            // A tick counts for the full 100 ms, so the countdown depends on how often the timer
            // fires rather than on how far the video has played.
            _skipEnableTime -= Interval;

            // The seconds are truncated, so 4900 ms left reads as 4 seconds; this method never
            // sets the text block to visible.
            _skipTextBlock.Text = "You can skip this video in " + (int)(_skipEnableTime / 1000) + " seconds";

            if (_skipEnableTime <= 0)
            {
                _skipTextBlock.Visibility = Visibility.Collapsed;
                _skipButton.Visibility = Visibility.Visible;
            }
        }

        private void ClosePlayer(bool backPressed)
        {
            // The shown video is marked as used before anything else happens, and AutoCacheVideo
            // then starts caching a new one.
            VideoCampaignManager.I.IsVideoAvailable = false;
            StopTimer();
            // backPressed is true only when the player is closed from the hardware back button.
            VideoCampaignDelegate.InvokeVideoClosedEvent(backPressed);

            if (_config.AutoCacheVideo) VideoCampaignManager.I.StartVideoCaching(_config);

            // Turning off the page cache means the player page is built again for the next video
            // instead of being reused with these bindings.
            _containerPage.NavigationCacheMode = NavigationCacheMode.Disabled;
            if (_containerPage.Frame.CanGoBack) _containerPage.Frame.GoBack();

            // The flag is cleared last, after the back navigation has been requested.
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
        }

        /// <summary>
        /// Acts only when the follow-up is a banner and the campaign has a banner click URL; the
        /// click event is reported after the launch completes, with the video position at that
        /// moment.
        /// </summary>
        public async void OnClickCallback(object optionParams)
        {
            //if followup action is banner, click url for campaign
            if (_followUpAction is ShowBannerAction && !string.IsNullOrEmpty(_campaign.BannerClickUrl))
            {
                Logger.Log("banner-click-url found! opening it...", "OnClickCallback");
                await Launcher.LaunchUriAsync(new Uri(_campaign.BannerClickUrl));
                VideoCampaignManager.I.CallVideoEventApi(VideoEvents.VideoEventBannerClick, DorvilioUtils.NotifyServerParameters(_config, _campaign, _videoStatus, _mediaElement.Position.TotalMilliseconds));
            }
        }

        /// <summary>
        /// Called back by the follow-up when it closes; it clears the same display flag that
        /// ClosePlayer clears.
        /// </summary>
        public void OnCloseCallback(object optionParams)
        {
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
        }
    }
}
