using System.Collections.Generic;
using GalriLix.Video;
using GalriLix.Video.FollowUpActions;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace GalriLix.UI
{
    /// <summary>
    /// Full-screen player page: the video, a progress bar with the seconds left, the skip countdown
    /// and the skip button. The "videoAction" it is given drives them.
    /// </summary>
    sealed class DorvilioVideoPlayer : Page
    {
        private readonly MediaElement _mediaElement = new MediaElement();
        private readonly Button _skipButton = new Button { Content = "Skip" };
        private readonly TextBlock _skipTextBlock = new TextBlock();
        private readonly TextBlock _timeLeftTextBlock = new TextBlock();
        private readonly DorvilioProgressBar _progressBar;

        public DorvilioVideoPlayer()
        {
            _progressBar = new DorvilioProgressBar(_timeLeftTextBlock);
            Content = new Grid { Children = { _mediaElement, _progressBar, _timeLeftTextBlock, _skipTextBlock, _skipButton } };
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            var videoAction = (PlayVideoAction)((Dictionary<string, object>)e.Parameter)["videoAction"];
            videoAction.BindControls(this, _mediaElement, _skipButton, _skipTextBlock, _progressBar);
            videoAction.InitAndPlayVideo();
        }
    }

    /// <summary>
    /// Shows the played share of the video (0 to 1) and, in its label, the seconds left.
    /// </summary>
    sealed class DorvilioProgressBar : ProgressBar, IDorvilioProgressBar
    {
        private readonly TextBlock _label;

        public DorvilioProgressBar(TextBlock label)
        {
            _label = label;
            Maximum = 1;
        }

        public void UpdateLabel(string label)
        {
            _label.Text = label;
        }
    }
}
